using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

/// <summary>
/// Correctif des stocks vrac (NbrUnitesParConditionnement &gt; 1) : le Stock.Qte de chaque lot
/// est aligné sur un nombre entier d'unités (arrondi à 6 décimales) par l'insertion d'une
/// transaction d'ajustement (type 14).
/// Idempotent : ne cible que les lots dont l'écart est non nul et d'au plus 0,001.
/// DOWN volontairement sans effet.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261106062647_AlignerStockVracSurLesUnites")]
public partial class AlignerStockVracSurLesUnites : Migration
{
    /// <summary>
    /// Example: Qte 0.3333 with nbu 3 gives 0.9999, rounded to 1 unit; 1/3 rounded to 6 places is
    /// 0.333333, so ecart is 0.000033 and gets inserted. MAX picks one unit count when several bulk
    /// lines share a lot. Rerunning finds ecart 0 and inserts nothing.
    /// </summary>
    public const string Script = @"
INSERT INTO ""StockTransactions""
    (""DepotSetId"",""Qte"",""LastModified"",""StockTransactionType"",""LigneEntreeId"",""LigneAvoirId"",""LigneSortieId"")
SELECT st.""DepotSetId"", a.ecart, now(), 14 /* ADJUSTMENT_STOCK */, st.""LigneEntreeSetId"", NULL, NULL
FROM ""Stock"" st
CROSS JOIN LATERAL (
    SELECT MAX(ls.""NbrUnitesParConditionnement"") AS nbu
    FROM ""LigneSorties"" ls
    WHERE ls.""LigneEntreesId"" = st.""LigneEntreeSetId""
      AND ls.""IsVrac"" AND ls.""NbrUnitesParConditionnement"" > 1
) v
CROSS JOIN LATERAL (
    SELECT round(round(st.""Qte"" * v.nbu) / v.nbu, 6) - st.""Qte"" AS ecart
) a
WHERE v.nbu IS NOT NULL
  AND a.ecart <> 0
  AND abs(a.ecart) <= 0.001;
";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Runs as a single INSERT…SELECT, so the lots are evaluated together.
        migrationBuilder.Sql(Script);
    }

    /// <summary>
    /// Empty: the inserted adjustment rows are not removed on rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
