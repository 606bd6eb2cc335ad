/*
 * Repairs sale lines and sale headers in a PostgreSQL database through one raw SQL script that
 * runs when the migration is applied. First, three scratch tables record the lines whose frozen
 * cost is restored from their entry lot, the pending CHIFA instance lines whose beneficiary rate
 * is reposed, and the headers that need re-aggregating. Next, user triggers on the line and header
 * tables are disabled, the lines are updated, and the headers are recomputed from those updated
 * lines. Last, the triggers are re-enabled, every touched sale is queued for analytic recompute,
 * and the scratch tables are dropped.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations;

/// <summary>
/// Réparation en trois temps, exécutée par un script SQL unique :
/// <list type="bullet">
///   <item>le coût figé perdu (prix d'achat nul sur un lot qui a un coût) est repris du lot
///   d'entrée, et la marge de la ligne en découle ;</item>
///   <item>sur les lignes remboursées d'une instance CHIFA en attente dont le taux et la part
///   caisse sont nuls, le taux du bénéficiaire, la base de remboursement, la part caisse et la
///   part assuré sont reposés ;</item>
///   <item>les en-têtes touchés sont ré-agrégés depuis leurs lignes : la marge, le total
///   commercial des instances CHIFA et, pour les instances non réglées, toute la répartition
///   CHIFA. Les ventes concernées sont ensuite mises en file de recalcul analytique.</item>
/// </list>
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260908090000_ReparerInstancesChifaCoutTotauxEtPartCaisse")]
public partial class ReparerInstancesChifaCoutTotauxEtPartCaisse : Migration
{
    /// <summary>
    /// The statement order matters. The scratch tables are dropped first, so a leftover copy from
    /// an interrupted run cannot block CREATE TABLE AS. Line updates run before header updates,
    /// because headers re-sum TotalMajoration, TotalVente and BaseRemboursement from the lines. The
    /// header set is captured before any line changes, but its total-mismatch test reads only
    /// TotalVente, which no line update touches. For a rate line with ApplicTR set, TarifRef 80,
    /// PrixVente 100, QteRemboursee 2 and a TP of 0.8, the base is 160, MontantPS is 128.00 and,
    /// with TotalVente 200, MtAssure is 72.
    /// </summary>
    public const string Script = @"
DROP TABLE IF EXISTS ""_ReparationInstChifaCout"";
DROP TABLE IF EXISTS ""_ReparationInstChifaTaux"";
DROP TABLE IF EXISTS ""_ReparationInstChifaEntetes"";

-- ── 1. Coût figé perdu ────────────────────────────────────────────────────────────────
-- Même critère que les deux réparations précédentes : coût nul sur un lot qui a un coût.
-- Un lot réellement entré sans prix d'achat (don, régularisation) garde légitimement son
-- coût nul. Le périmètre n'est pas restreint aux instances — un coût nul n'est juste dans
-- aucun canal.
CREATE TABLE ""_ReparationInstChifaCout"" AS
SELECT ls.""Id"" AS ligne_id, ls.""SortieId"" AS sortie_id, le.""Net"" AS cout_reel
  FROM ""LigneSorties"" ls
  JOIN ""LigneEntrees"" le ON le.""Id"" = ls.""LigneEntreesId""
 WHERE ls.""PrixAchat"" = 0
   AND le.""Net"" > 0;

-- ── 2. Taux du bénéficiaire perdu sur les lignes d'une instance EN ATTENTE ─────────────
-- Rien n'est signé : aucune facture CNAS ne fait autorité, et le taux du bénéficiaire (son
-- TP, tel que l'officine l'a enregistré) est la seule donnée encore debout. Le tarif de
-- référence, lui, a été perdu en même temps : la base retombe donc sur le PPA, ce qui peut
-- surestimer la part caisse d'une ligne plafonnée au TR — la signature de la facture la
-- repose depuis CHIFA. L'erreur inverse, une part caisse NULLE, est maximale : elle compte
-- toute l'ordonnance en part assuré.
CREATE TABLE ""_ReparationInstChifaTaux"" AS
SELECT ls.""Id"" AS ligne_id,
       ls.""SortieId"" AS sortie_id,
       c.""TP"" AS taux,
       (CASE WHEN ls.""ApplicTR"" AND ls.""TarifRef"" > 0 AND ls.""TarifRef"" < ls.""PrixVente""
             THEN ls.""TarifRef"" ELSE ls.""PrixVente"" END) * ls.""QteRemboursee"" AS base_remb
  FROM ""LigneSorties"" ls
  JOIN ""Sorties"" s ON s.""Id"" = ls.""SortieId""
  JOIN ""Clients"" c ON c.""Id"" = s.""ClientSetId""
 WHERE s.""Discriminator"" = 'SortieVenteChifaSet'
   AND s.""IsInstance"" AND NOT s.""IsInstanceReglee""
   AND ls.""Discriminator"" = 'LigneSortieChifaSet'
   AND ls.""IsRembourse""
   AND ls.""Taux"" = 0
   AND ls.""MontantPS"" = 0
   AND c.""TP"" > 0;

-- ── 3. En-têtes à ré-agréger ──────────────────────────────────────────────────────────
-- Une vente dont les lignes viennent de changer, ou une INSTANCE dont le total ne vaut pas
-- celui de ses lignes. `recalculer_total` borne la reprise du total commercial aux instances
-- CHIFA — le périmètre relevé ; `chifa_complet` réserve la ré-agrégation de la répartition
-- CHIFA aux instances NON réglées, les seules qui n'aient rien signé. Une vente sans aucune
-- ligne est écartée : remettre son total à zéro effacerait le montant d'une facture signée.
CREATE TABLE ""_ReparationInstChifaEntetes"" AS
SELECT s.""Id"" AS sortie_id,
       (s.""Discriminator"" = 'SortieVenteChifaSet' AND s.""IsInstance"") AS recalculer_total,
       (s.""Discriminator"" = 'SortieVenteChifaSet' AND s.""IsInstance"" AND NOT s.""IsInstanceReglee"") AS chifa_complet
  FROM ""Sorties"" s
 WHERE EXISTS (SELECT 1 FROM ""LigneSorties"" l WHERE l.""SortieId"" = s.""Id"")
   AND (s.""Id"" IN (SELECT sortie_id FROM ""_ReparationInstChifaCout"")
     OR s.""Id"" IN (SELECT sortie_id FROM ""_ReparationInstChifaTaux"")
     OR (s.""Discriminator"" = 'SortieVenteChifaSet' AND s.""IsInstance""
         AND s.""TotalSortie"" <> COALESCE((SELECT SUM(l.""TotalVente"")
                                             FROM ""LigneSorties"" l
                                            WHERE l.""SortieId"" = s.""Id""), 0)));

ALTER TABLE ""LigneSorties"" DISABLE TRIGGER USER;
ALTER TABLE ""Sorties"" DISABLE TRIGGER USER;

-- ── Lignes : le coût figé, et la marge qui en découle ──────────────────────────────────
UPDATE ""LigneSorties"" ls
   SET ""PrixAchat""       = r.cout_reel,
       ""TotalMajoration"" = ls.""TotalVente"" - r.cout_reel * ls.""Qte""
  FROM ""_ReparationInstChifaCout"" r
 WHERE r.ligne_id = ls.""Id"";

-- ── Lignes : le taux, la base, et la part caisse / part assuré qui en découlent ────────
-- MajLocal et MajInfTR ne sont PAS recalculées : leurs taux se lisent dans la base CHIFA,
-- que la migration n'a pas, et les drapeaux « produit local » / « sous TR » ont été perdus
-- en même temps que le taux — ces majorations valent donc zéro et le resteront jusqu'à la
-- signature, qui les repose depuis CHIFA.
UPDATE ""LigneSorties"" ls
   SET ""Taux""              = r.taux,
       ""BaseRemboursement"" = r.base_remb,
       ""MontantPS""         = ROUND(r.base_remb * r.taux, 2),
       ""MtAssure""          = ls.""TotalVente"" - ROUND(r.base_remb * r.taux, 2)
  FROM ""_ReparationInstChifaTaux"" r
 WHERE r.ligne_id = ls.""Id"";

-- ── En-têtes : la marge, somme des marges de SES lignes (cf. SortieEntityViewModel) ────
UPDATE ""Sorties"" s
   SET ""TotalMarge"" = COALESCE((SELECT SUM(l.""TotalMajoration"")
                                   FROM ""LigneSorties"" l
                                  WHERE l.""SortieId"" = s.""Id""), 0)
 WHERE s.""Id"" IN (SELECT sortie_id FROM ""_ReparationInstChifaEntetes"");

-- ── En-têtes d'INSTANCE : le total commercial, somme des ventes de SES lignes ──────────
UPDATE ""Sorties"" s
   SET ""TotalSortie"" = COALESCE((SELECT SUM(l.""TotalVente"")
                                    FROM ""LigneSorties"" l
                                   WHERE l.""SortieId"" = s.""Id""), 0)
 WHERE s.""Id"" IN (SELECT sortie_id FROM ""_ReparationInstChifaEntetes"" WHERE recalculer_total);

-- ── En-têtes d'instance EN ATTENTE : toute la répartition CHIFA, depuis les lignes ─────
-- Transcription de SortieVenteChifaSet.RecalculerAggregatsLignes puis de
-- SortieVenteChifaSetUpdater. La part caisse est arrondie PAR LIGNE D'ORDONNANCE — un
-- couple (CodeCNAS, PrixVente) — et non par lot : c'est la granularité de CHIFA.
-- TotalNet, Versement et MontantTPE sont volontairement absents : c'est l'argent.
UPDATE ""Sorties"" s
   SET ""SommePartCaisseLignes""      = a.part_caisse,
       ""SommePartCaisseMedicaments"" = a.part_caisse_medic,
       ""SommeMajLocalLignes""        = a.maj_local,
       ""SommeMajSubLignes""          = a.maj_sub,
       ""TotalNonRembourse""          = a.non_rembourse,
       ""EstEligibleType2""           = a.eligible_type2,
       ""MontantPotentielType2""      = CASE WHEN a.eligible_type2
                                            THEN ROUND(a.part_caisse_medic * 0.10, 2) ELSE 0 END,
       ""TotalTrAssure""              = a.total_vente - a.part_caisse,
       ""TotalOfficine""              = a.total_commercial - (a.total_vente - a.part_caisse),
       ""MontantMajorationFacture""   = GREATEST(ROUND(a.maj_sub, 2),
                                                ROUND(CASE WHEN a.eligible_type2
                                                           THEN ROUND(a.part_caisse_medic * 0.10, 2)
                                                           ELSE 0 END, 2),
                                                ROUND(a.maj_local, 2)),
       ""TotalGlobalPharmacien""      = a.part_caisse + s.""MontantFAE""
                                      + GREATEST(ROUND(a.maj_sub, 2),
                                                 ROUND(CASE WHEN a.eligible_type2
                                                            THEN ROUND(a.part_caisse_medic * 0.10, 2)
                                                            ELSE 0 END, 2),
                                                 ROUND(a.maj_local, 2))
  FROM (
    SELECT e.sortie_id,
           COALESCE((SELECT SUM(l.""TotalVente"") FROM ""LigneSorties"" l
                      WHERE l.""SortieId"" = e.sortie_id), 0) AS total_vente,
           COALESCE((SELECT SUM(l.""PrixVente"" * l.""Qte"") FROM ""LigneSorties"" l
                      WHERE l.""SortieId"" = e.sortie_id), 0) AS total_commercial,
           COALESCE((SELECT SUM(l.""TotalNonRembourse"") FROM ""LigneSorties"" l
                      WHERE l.""SortieId"" = e.sortie_id), 0) AS non_rembourse,
           COALESCE((SELECT SUM(l.""MajLocal"") FROM ""LigneSorties"" l
                      WHERE l.""SortieId"" = e.sortie_id), 0) AS maj_local,
           COALESCE((SELECT SUM(l.""MajSub"") FROM ""LigneSorties"" l
                      WHERE l.""SortieId"" = e.sortie_id), 0) AS maj_sub,
           COALESCE((SELECT SUM(ROUND(g.base_groupe * g.taux_groupe, 2))
                       FROM (SELECT SUM(l.""BaseRemboursement"") AS base_groupe,
                                    MAX(l.""Taux"") AS taux_groupe
                               FROM ""LigneSorties"" l
                              WHERE l.""SortieId"" = e.sortie_id AND l.""IsRembourse""
                              GROUP BY l.""CodeCNAS"", l.""PrixVente"") g), 0) AS part_caisse,
           COALESCE((SELECT SUM(ROUND(g.base_groupe * g.taux_groupe, 2))
                       FROM (SELECT SUM(l.""BaseRemboursement"") AS base_groupe,
                                    MAX(l.""Taux"") AS taux_groupe
                               FROM ""LigneSorties"" l
                              WHERE l.""SortieId"" = e.sortie_id AND l.""IsRembourse"" AND l.""IsMedic""
                              GROUP BY l.""CodeCNAS"", l.""PrixVente"") g), 0) AS part_caisse_medic,
           COALESCE((SELECT COUNT(*) > 0 AND bool_and(l.""IsInfTR"") FROM ""LigneSorties"" l
                      WHERE l.""SortieId"" = e.sortie_id AND l.""IsRembourse""), false) AS eligible_type2
      FROM ""_ReparationInstChifaEntetes"" e
     WHERE e.chifa_complet
  ) a
 WHERE a.sortie_id = s.""Id"";

ALTER TABLE ""Sorties"" ENABLE TRIGGER USER;
ALTER TABLE ""LigneSorties"" ENABLE TRIGGER USER;

INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
SELECT DISTINCT sortie_id FROM ""_ReparationInstChifaCout""
UNION
SELECT DISTINCT sortie_id FROM ""_ReparationInstChifaTaux""
UNION
SELECT DISTINCT sortie_id FROM ""_ReparationInstChifaEntetes"";

DROP TABLE ""_ReparationInstChifaCout"";
DROP TABLE ""_ReparationInstChifaTaux"";
DROP TABLE ""_ReparationInstChifaEntetes"";";

    /// <summary>
    /// Applies the repair as a single SQL operation. Because every step selects only rows that are
    /// still broken, a run on already repaired data finds nothing in the first two scratch tables.
    /// The header step can still pick up instances whose total differs from their lines.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The script carries its own double-quoted identifiers, PostgreSQL-specific statements
        // (DISABLE TRIGGER USER, bool_and, GREATEST) and its cleanup. It is passed through
        // unchanged, so it depends on the exact table and column names of the current schema.
        migrationBuilder.Sql(Script);
    }

    /// <summary>
    /// Reverting this migration changes no data. The repaired costs, rates and header totals stay
    /// in place, and the script keeps no copy of the previous values to restore them from.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
