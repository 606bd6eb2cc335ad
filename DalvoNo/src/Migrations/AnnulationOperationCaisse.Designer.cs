using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260917093742_AnnulationOperationCaisse")]
    public partial class AnnulationOperationCaisse : Migration
    {
        // Script idempotent : peut être appliqué sur une base déjà à jour.
        public const string SqlUp = @"ALTER TABLE ""OperationCaisseSet"" ADD COLUMN IF NOT EXISTS ""OperationAnnuleeId"" integer NULL;

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_OperationCaisseSet_OperationAnnuleeId""
    ON ""OperationCaisseSet"" (""OperationAnnuleeId"")
    WHERE ""OperationAnnuleeId"" IS NOT NULL;

DO $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_constraint
                   WHERE conname = 'FK_OperationCaisseSet_OperationCaisseSet_OperationAnnuleeId') THEN
        ALTER TABLE ""OperationCaisseSet""
            ADD CONSTRAINT ""FK_OperationCaisseSet_OperationCaisseSet_OperationAnnuleeId""
            FOREIGN KEY (""OperationAnnuleeId"") REFERENCES ""OperationCaisseSet"" (""Id"")
            ON DELETE RESTRICT;
    END IF;
END $$;";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(SqlUp);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_OperationCaisseSet_OperationCaisseSet_OperationAnnuleeId",
                table: "OperationCaisseSet");

            migrationBuilder.DropIndex(
                name: "IX_OperationCaisseSet_OperationAnnuleeId",
                table: "OperationCaisseSet");

            migrationBuilder.DropColumn(
                name: "OperationAnnuleeId",
                table: "OperationCaisseSet");
        }
    }
}
