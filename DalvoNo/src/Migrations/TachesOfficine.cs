/*
 * Rolls back a PostgreSQL schema change: a raw SQL statement removes one index on the Sorties
 * table, then seven tables are dropped one at a time.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class TachesOfficine : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Sorties is not among the dropped tables, so none of the drops below removes this
            // index. IF EXISTS keeps the rollback from failing when the index is already gone.
            migrationBuilder.Sql(
                "DROP INDEX IF EXISTS \"IX_Sorties_InstancesEnAttente\";");

            migrationBuilder.DropTable(
                name: "PresencesEmployes");

            migrationBuilder.DropTable(
                name: "ReglagesTaches");

            migrationBuilder.DropTable(
                name: "TacheEtapes");

            migrationBuilder.DropTable(
                name: "TacheEvenements");

            migrationBuilder.DropTable(
                name: "TachesRecurrentes");

            migrationBuilder.DropTable(
                name: "TachesRoutage");

            // Taches is dropped last, after every other table this method removes.
            migrationBuilder.DropTable(
                name: "Taches");
        }
    }
}
