/*
 * Moves lots (LigneEntrees) and the rows that depend on them off the losers of applied,
 * non-deleted product merges and onto the final winner of each merge chain, then marks each loser
 * as merged. ReparerAsync first runs the cheap SqlExiste probe and runs the Sql block only when
 * the probe is true. The repair can run again safely: once a loser has no lots left, neither query
 * selects it.
 */
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Sync;

/// <summary>
/// Remet les lots (<c>LigneEntrees</c>) et les données qui en dépendent, portés sur les
/// produits perdants d'une fusion appliquée, sur le gagnant final de la chaîne de fusions.
/// Le stock suit ses lots ; le perdant passe ensuite en état fusionné.
/// </summary>
public static class ReparationLotsPerdantsFusion
{
    /// <summary>
    /// The single boolean column is named Value because SqlQueryRaw&lt;bool&gt; reads a scalar
    /// result from that column. It is true as soon as one applied, non-deleted merge has a loser
    /// that still holds at least one LigneEntrees row.
    /// </summary>
    public const string SqlExiste = @"SELECT EXISTS (
    SELECT 1
    FROM ""ProduitMerges"" m
    JOIN ""ProduitMergeApplieds"" a ON a.""MergeId"" = m.""Id""
    JOIN ""LigneEntrees"" l ON l.""ProduitId"" = m.""LoserProduitId""
    WHERE NOT m.""IsDeleted"") AS ""Value""";

    /// <summary>
    /// Chain resolution works like this: with merges A→B and B→C, chaine yields (A,B,1), (A,C,2)
    /// and (B,C,1), and finale keeps the deepest row for each loser, so both A and B go to C. A
    /// loser is processed only if its final winner differs from it, is active and not deleted, and
    /// the loser still has lots. Each loser runs in its own BEGIN/EXCEPTION sub-block, so a failure
    /// rolls back only that loser's changes, is reported as a WARNING, and the loop moves on to the
    /// next loser.
    /// </summary>
    public const string Sql = @"DO $reparation$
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
$reparation$;";

    /// <summary>
    /// Sans effet quand aucun lot n'est porté par le perdant d'une fusion appliquée.
    /// </summary>
    public static async Task ReparerAsync(DbContext context)
    {
        // When no applied merge's loser holds a lot, the DO block is skipped entirely.
        if (await context.Database.SqlQueryRaw<bool>(SqlExiste).SingleAsync())
        {
            // Errors for individual losers are turned into warnings inside the block, so this call
            // does not throw for them; those lots stay where they are until a later run.
            await context.Database.ExecuteSqlRawAsync(Sql);
        }
    }
}
