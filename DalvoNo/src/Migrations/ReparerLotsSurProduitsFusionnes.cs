/*
 * Runs a one-time PostgreSQL repair through EF Core migrations, as a single DO block. The block
 * finds products that were merged away but still hold entry lines, and moves those lines to the
 * last product in their merge chain. A recursive query follows applied, non-deleted merges from
 * loser to winner and keeps one end per loser. For each kept pair, the block queues the affected
 * sales for analytics recompute and repoints product references in the lot, order, missing-product
 * and fact tables. It then folds the one-row-per-product tables and retires the loser.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Répare les lots restés sur un produit fusionné dont la cible était déjà absorbée
    /// (A→B alors qu'B fusionnait vers C) : chaque perdant est rattaché au bout de sa chaîne
    /// de fusions, s'il reste actif.
    ///
    /// La même cascade de repointage que la branche UPDATE de adjust_stock_on_ligneentrees,
    /// plus la mise en file de recalcul des ventes concernées.
    /// Forward seul : Down ne défait rien.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261014170000_ReparerLotsSurProduitsFusionnes")]
    public partial class ReparerLotsSurProduitsFusionnes : Migration
    {
        /// <summary>
        /// Each loser is handled in its own BEGIN…EXCEPTION block. A failure rolls back only that
        /// loser's changes and raises a warning, and the remaining losers are still repaired. The
        /// fusion setting is applied with is_local true, so it lasts until the migration's
        /// transaction ends and covers every loop iteration.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Example: with applied merges A→B and B→C, chaine yields A→B at depth 1, B→C at depth
            // 1 and A→C at depth 2. finale then keeps A→C and B→C, so A's lots skip B, which is
            // already retired. A chain longer than 20 steps stops at its twentieth winner. A loser
            // whose chain ends on itself is dropped by the perdant <> gagnant filter. The queue
            // insert must come before the FaitVentes update, because afterwards no fact row still
            // carries r.perdant.
            migrationBuilder.Sql(
@"DO $reparation$
DECLARE
    r RECORD;
BEGIN
    -- Un lot sur un perdant peut appartenir à une entrée CLÔTURÉE : le rattacher au
    -- gagnant n'est pas une saisie (EntreeClotureeGuardTriggers.sql). Portée : la transaction.
    PERFORM set_config('dalvono.fusion', 'on', true);

    FOR r IN
        WITH RECURSIVE fusions AS (
            SELECT m.""LoserProduitId"" AS perdant, m.""WinnerProduitId"" AS gagnant,
                   m.""MergedAtUtc"" AS fusionne_le
            FROM ""ProduitMerges"" m
            JOIN ""ProduitMergeApplieds"" a ON a.""MergeId"" = m.""Id""
            WHERE NOT m.""IsDeleted""
        ), chaine AS (
            SELECT f.perdant, f.gagnant, f.fusionne_le, 1 AS profondeur
            FROM fusions f
            UNION ALL
            SELECT c.perdant, f.gagnant, c.fusionne_le, c.profondeur + 1
            FROM chaine c
            JOIN fusions f ON f.perdant = c.gagnant
            WHERE c.profondeur < 20 -- borne : une fusion circulaire ne boucle pas
        ), finale AS (
            -- Le bout de la chaîne ; deux fusions du même perdant : la plus récente.
            SELECT DISTINCT ON (c.perdant) c.perdant, c.gagnant
            FROM chaine c
            ORDER BY c.perdant, c.profondeur DESC, c.fusionne_le DESC
        )
        SELECT fi.perdant, fi.gagnant
        FROM finale fi
        JOIN ""Produits"" w ON w.""Id"" = fi.gagnant
        WHERE fi.perdant <> fi.gagnant
          AND w.""Actif"" AND NOT w.""IsDeleted""
          AND EXISTS (SELECT 1 FROM ""LigneEntrees"" l WHERE l.""ProduitId"" = fi.perdant)
    LOOP
        BEGIN
            -- Ventes à recalculer, mémorisées AVANT le re-pointage des faits : le fait
            -- porte aussi la catégorie / DCI / fabricant du perdant, qu'aucun trigger
            -- ne rattrape (LigneSorties n'a pas de ProduitId).
            INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
            SELECT DISTINCT f.""SortieId"" FROM ""FaitVentes"" f WHERE f.""ProduitId"" = r.perdant;

            -- Le stock suit ses lots : branche UPDATE d'adjust_stock_on_ligneentrees.
            UPDATE ""LigneEntrees"" SET ""ProduitId"" = r.gagnant WHERE ""ProduitId"" = r.perdant;
            UPDATE ""LignesCommande"" SET ""ProduitId"" = r.gagnant WHERE ""ProduitId"" = r.perdant;
            UPDATE ""CommandesClients"" SET ""ProduitId"" = r.gagnant WHERE ""ProduitId"" = r.perdant;
            UPDATE ""ProduitsManquantsSets"" SET ""ProduitId"" = r.gagnant WHERE ""ProduitId"" = r.perdant;
            UPDATE ""FaitVentes"" SET ""ProduitId"" = r.gagnant WHERE ""ProduitId"" = r.perdant;
            UPDATE ""FaitAchats"" SET ""ProduitId"" = r.gagnant WHERE ""ProduitId"" = r.perdant;

            -- Tables 1:1 (PK = ProduitId) : replier si le gagnant a déjà sa ligne.
            IF EXISTS (SELECT 1 FROM ""DimProduit"" WHERE ""ProduitId"" = r.gagnant) THEN
                DELETE FROM ""DimProduit"" WHERE ""ProduitId"" = r.perdant;
            ELSE
                UPDATE ""DimProduit"" SET ""ProduitId"" = r.gagnant WHERE ""ProduitId"" = r.perdant;
            END IF;
            IF EXISTS (SELECT 1 FROM ""ProduitStats"" WHERE ""ProduitId"" = r.gagnant) THEN
                DELETE FROM ""ProduitStats"" WHERE ""ProduitId"" = r.perdant;
            ELSE
                UPDATE ""ProduitStats"" SET ""ProduitId"" = r.gagnant WHERE ""ProduitId"" = r.perdant;
            END IF;

            -- Le perdant n'a plus un seul lot : état fusionné, cache de stock à zéro.
            UPDATE ""Produits""
            SET ""IsDeleted"" = true, ""Actif"" = false, ""QteStock"" = 0
            WHERE ""Id"" = r.perdant;
        EXCEPTION WHEN OTHERS THEN
            RAISE WARNING 'Lots du produit fusionné % non rattachés à % : %',
                r.perdant, r.gagnant, SQLERRM;
        END;
    END LOOP;
END
$reparation$;");
        }

        /// <summary>
        /// Reverting this migration leaves the repointed rows, the queued recomputes and the
        /// retired losers as they are.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
