/*
 * Switches the self-referencing foreign key on OperationCaisseSet, from OperationAnnuleeId to Id,
 * to cascade on delete, and Down puts it back to restrict.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260919120000_AnnulationOperationCaisseCascade")]
    public partial class AnnulationOperationCaisseCascade : Migration
    {
        /// <summary>
        /// Dropping with IF EXISTS before re-adding lets the script run whether or not the
        /// constraint exists; deleting an operation then also deletes rows whose OperationAnnuleeId
        /// points at it.
        /// </summary>
        public const string SqlUp =
@"ALTER TABLE ""OperationCaisseSet""
    DROP CONSTRAINT IF EXISTS ""FK_OperationCaisseSet_OperationCaisseSet_OperationAnnuleeId"";
ALTER TABLE ""OperationCaisseSet""
    ADD CONSTRAINT ""FK_OperationCaisseSet_OperationCaisseSet_OperationAnnuleeId""
    FOREIGN KEY (""OperationAnnuleeId"") REFERENCES ""OperationCaisseSet"" (""Id"")
    ON DELETE CASCADE;";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(SqlUp);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // With RESTRICT, deleting an operation that another row still references fails instead
            // of cascading.
            migrationBuilder.Sql(
@"ALTER TABLE ""OperationCaisseSet""
    DROP CONSTRAINT IF EXISTS ""FK_OperationCaisseSet_OperationCaisseSet_OperationAnnuleeId"";
ALTER TABLE ""OperationCaisseSet""
    ADD CONSTRAINT ""FK_OperationCaisseSet_OperationCaisseSet_OperationAnnuleeId""
    FOREIGN KEY (""OperationAnnuleeId"") REFERENCES ""OperationCaisseSet"" (""Id"")
    ON DELETE RESTRICT;");
        }
    }
}
