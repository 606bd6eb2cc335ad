/*
 * Reverts the analysis-cube schema on FaitVentes: Down drops the AggVentesAnalyse table, removes
 * six breakdown columns from FaitVentes, then empties the derived tables and the recompute queue
 * with raw SQL.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>Colonnes ventilation analyse (FAE/majoration/OD/Org) sur FaitVentes + table AggVentesAnalyse.</summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260816135300_AnalyseCubeFaitVentes")]
    public partial class AnalyseCubeFaitVentes : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "AggVentesAnalyse");

            // Each DropColumn call removes one column and the values stored in it; this step keeps
            // no copy of them.
            migrationBuilder.DropColumn(name: "FaeVentile", table: "FaitVentes");

            migrationBuilder.DropColumn(name: "MajorationVentilee", table: "FaitVentes");

            migrationBuilder.DropColumn(name: "Organisme", table: "FaitVentes");

            migrationBuilder.DropColumn(name: "OrigineDocument", table: "FaitVentes");

            migrationBuilder.DropColumn(name: "PartAssure", table: "FaitVentes");

            // The purge statements run only after this last column drop, deleting aggregate rows
            // before FaitVentes and the queue.
            migrationBuilder.DropColumn(name: "PartCaisse", table: "FaitVentes");

            // Purge complète du pipeline dérivé : agrégats puis cube puis file.
            migrationBuilder.Sql("DELETE FROM \"AggPerfEmploye\";\r\nDELETE FROM \"AggVentesJour\";\r\nDELETE FROM \"FaitVentes\";\r\nDELETE FROM \"AnalyticsRecomputeQueue\";");
        }
    }
}
