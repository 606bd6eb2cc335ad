using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;
#nullable disable

namespace DalvoNo.Migrations;

/// <summary>
/// Répare les lignes de vente VRAC dont Qte ne correspondait pas à QteUnites, et le stock / la
/// marge qui en découlaient.
///
/// Seules les lignes réparables sont réparées : celles dont la réparation ferait passer un
/// stock sous zéro (retours client sur-crédités dont les boîtes fantômes ont déjà été
/// revendues) sont laissées telles quelles.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260829183000_ReparerQteVracVenteUnite")]
public partial class ReparerQteVracVenteUnite : Migration
{
    /// <summary>
    /// The stock change per line is qte_avant minus qte_reelle. Example: 30 units at 10 per box
    /// recorded as 1 box gives qte_reelle 3, so stock drops by 2. A missing Stock row counts as
    /// zero.
    /// </summary>
    public const string Script = @"
DROP TABLE IF EXISTS ""_ReparationQteVrac"";

-- 1. Les lignes vrac dont la quantité en boîtes ne dérive plus de ses unités.
--    Le dépôt vient de la LIGNE D'ENTRÉE, comme dans ligne_sorties_stock_sync.
CREATE TABLE ""_ReparationQteVrac"" AS
SELECT ls.""Id""             AS ligne_id,
       ls.""SortieId""       AS sortie_id,
       ls.""LigneEntreesId"" AS lot_id,
       le.""DepotSetId""     AS depot_id,
       ls.""Qte""            AS qte_avant,
       round(ls.""QteUnites"" / ls.""NbrUnitesParConditionnement"", 6) AS qte_reelle
  FROM ""LigneSorties"" ls
  JOIN ""LigneEntrees"" le ON le.""Id"" = ls.""LigneEntreesId""
 WHERE ls.""IsVrac""
   AND ls.""NbrUnitesParConditionnement"" > 1
   AND ls.""Qte"" <> round(ls.""QteUnites"" / ls.""NbrUnitesParConditionnement"", 6);

-- 2. Écarter les couples lot+dépôt dont la correction ferait passer le stock sous zéro
--    (retours sur-crédités dont les boîtes fantômes ont déjà été revendues). Le stock
--    varie de (qte_avant − qte_reelle) : il reflétait −qte_avant, il reflétera −qte_reelle.
DELETE FROM ""_ReparationQteVrac"" r
 WHERE EXISTS (
       SELECT 1
         FROM (SELECT lot_id, depot_id, SUM(qte_avant - qte_reelle) AS delta
                 FROM ""_ReparationQteVrac""
                GROUP BY lot_id, depot_id) x
         LEFT JOIN ""Stock"" s ON s.""LigneEntreeSetId"" = x.lot_id
                             AND s.""DepotSetId""      = x.depot_id
        WHERE x.lot_id = r.lot_id AND x.depot_id = r.depot_id
          AND COALESCE(s.""Qte"", 0) + x.delta < 0);

-- 3. La correction. Les déclencheurs de ""LigneSorties"" doivent TIRER : ce sont eux qui
--    rejouent les mouvements de stock et resynchronisent LigneEntrees.QteSortie.
--    TotalVente ne bouge pas (vrac : PrixVrac × QteUnites) — seule la marge suit la quantité.
UPDATE ""LigneSorties"" ls
   SET ""Qte""             = r.qte_reelle,
       ""TotalMajoration"" = ls.""TotalVente"" - ls.""PrixAchat"" * r.qte_reelle
  FROM ""_ReparationQteVrac"" r
 WHERE r.ligne_id = ls.""Id"";

-- 4. Marge d'en-tête = somme des marges de SES lignes (cf. SortieEntityViewModel), donc
--    recalculée sur toutes les lignes de la vente, pas seulement celles qu'on vient de corriger.
ALTER TABLE ""Sorties"" DISABLE TRIGGER USER;

UPDATE ""Sorties"" s
   SET ""TotalMarge"" = COALESCE((SELECT SUM(l.""TotalMajoration"")
                                   FROM ""LigneSorties"" l
                                  WHERE l.""SortieId"" = s.""Id""), 0)
 WHERE s.""Id"" IN (SELECT DISTINCT sortie_id FROM ""_ReparationQteVrac"");

ALTER TABLE ""Sorties"" ENABLE TRIGGER USER;

INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
SELECT DISTINCT sortie_id FROM ""_ReparationQteVrac"";

DROP TABLE ""_ReparationQteVrac"";";

    /// <summary>
    /// Step 3 relies on the LigneSorties triggers firing to replay stock movements. Only Sorties
    /// triggers are turned off in step 4, so the margin rewrite does not set off its own trigger
    /// work.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Up runs the whole script as one SQL batch. Step 2 must stay before step 3: it drops
        // every line of a lot and depot pair whose summed stock change would go negative, so a
        // pair is corrected in full or not at all.
        migrationBuilder.Sql(Script);
    }

    /// <summary>
    /// Irréversible : les valeurs erronées d'origine sont perdues (et sans objet à reproduire,
    /// l'intention étant de les corriger).
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
