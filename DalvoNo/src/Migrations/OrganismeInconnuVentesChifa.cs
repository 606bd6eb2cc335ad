using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

/// <summary>
/// Data-only migration: queues a full recompute of every sortie holding Chifa sales whose
/// FaitVentes.Organisme is 'Aucun'. No schema change.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260908110708_OrganismeInconnuVentesChifa")]
public partial class OrganismeInconnuVentesChifa : Migration
{
    /// <summary>
    /// Selects each matching sortie once via DISTINCT, however many Chifa fact rows it has; rows
    /// with any other Canal or Organisme are skipped, and no match inserts nothing.
    /// </summary>
    public const string Script = @"
INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
SELECT DISTINCT f.""SortieId""
  FROM ""FaitVentes"" f
 WHERE f.""Canal"" = 'Chifa' AND f.""Organisme"" = 'Aucun';";

    /// <summary>
    /// Runs the script only once, when the migration is applied.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(Script);

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Irréversible data-backfill: no-op.
    }
}
