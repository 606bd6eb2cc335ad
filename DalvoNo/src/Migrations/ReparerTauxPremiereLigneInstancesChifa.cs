/*
 * Repairs pending CHIFA instance sales whose reimbursable lines were saved with a zero rate and
 * zero fund share, using a single PostgreSQL script that Up runs. Two scratch tables are filled
 * first: one with the lines to repair and their new rate and base, and one with the affected
 * headers and a flag for those with no money movement. Every affected line is then rewritten, and
 * every affected header is re-aggregated from all of its lines, not only the repaired ones, with
 * user triggers switched off. TotalNet is written last, with triggers back on, and each touched
 * header is then queued for analytics recomputation.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

/// <summary>
/// Remet le taux et la part assuré des LIGNES (Taux, BaseRemboursement, MontantPS, MtAssure)
/// restées à taux nul, et les en-têtes qui en sont recalculés, pour les instances CHIFA
/// EN ATTENTE.
///
/// <para>
/// Les triggers sont coupés pendant la réécriture des lignes et des agrégats d'en-tête, puis
/// rallumés AVANT l'écriture de TotalNet : cet UPDATE rejoue les opérations de la vente sur
/// un en-tête déjà juste. TotalNet n'est réécrit que pour les instances qui ne s'adossent à
/// aucun mouvement d'argent.
/// </para>
///
/// <para>
/// N'est pas reconstitué ici :
/// </para>
/// <list type="bullet">
///   <item>le tarif de référence d'une ligne — il se lit dans CHIFA, qui n'est pas dans
///         cette base : la base de remboursement retombe sur le PPA, ce que la signature de
///         la facture corrigera ;</item>
///   <item>MajLocal et MajInfTR — leurs drapeaux se lisent dans CHIFA ; elles restent à zéro
///         jusqu'à la signature.</item>
/// </list>
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260915200000_ReparerTauxPremiereLigneInstancesChifa")]
public class ReparerTauxPremiereLigneInstancesChifa : Migration
{
    /// <summary>
    /// The order of steps matters. Both scratch tables are built before any write because the line
    /// filter (Taux = 0, MontantPS = 0) would match nothing once the lines are repaired, and the
    /// debt flag must see the sale as it was. The leading DROP TABLE IF EXISTS clears tables left
    /// by an interrupted run, so CREATE TABLE AS does not fail. For example, with PrixVente 200,
    /// QteRemboursee 2, ApplicTR false and a TP of 0.8, the base is 400, MontantPS is 320.00, and
    /// MtAssure on a TotalVente of 400 is 80. With ApplicTR true and a TarifRef of 150, the base
    /// drops to 300.
    /// </summary>
    public const string Script = """

DROP TABLE IF EXISTS "_ReparationTauxLignes";
DROP TABLE IF EXISTS "_ReparationTauxEntetes";

-- ── 1. Les lignes à taux nul d'une instance EN ATTENTE ────────────────────────────────
-- Même critère que ReparerInstancesChifaCoutTotauxEtPartCaisse : une ligne remboursable,
-- sans taux NI part caisse, sur une instance que rien n'a signé, pour un bénéficiaire dont
-- l'officine connaît le TP. Le tarif de référence n'est pas reconstituable ici (il se lit
-- dans CHIFA) : la base retombe sur le PPA, ce que la signature de la facture corrigera.
CREATE TABLE "_ReparationTauxLignes" AS
SELECT ls."Id" AS ligne_id,
       ls."SortieId" AS sortie_id,
       c."TP" AS taux,
       (CASE WHEN ls."ApplicTR" AND ls."TarifRef" > 0 AND ls."TarifRef" < ls."PrixVente"
             THEN ls."TarifRef" ELSE ls."PrixVente" END) * ls."QteRemboursee" AS base_remb
  FROM "LigneSorties" ls
  JOIN "Sorties" s ON s."Id" = ls."SortieId"
  JOIN "Clients" c ON c."Id" = s."ClientSetId"
 WHERE s."Discriminator" = 'SortieVenteChifaSet'
   AND s."IsInstance" AND NOT s."IsInstanceReglee"
   AND ls."Discriminator" = 'LigneSortieChifaSet'
   AND ls."IsRembourse"
   AND ls."Taux" = 0
   AND ls."MontantPS" = 0
   AND c."TP" > 0;

-- ── 2. Les en-têtes concernés ─────────────────────────────────────────────────────────
-- `effacer_dette` isole les instances où la part assuré recalculée ne s'adosse à AUCUN
-- mouvement d'argent : rien versé, et pas d'autre opération de caisse que le crédit que le
-- trigger a lui-même engendré (type 1 = Sortie, rattaché au client). Une vente qui porte un
-- encaissement, un retour ou un versement garde son TotalNet : elle relève du comptoir.
CREATE TABLE "_ReparationTauxEntetes" AS
SELECT DISTINCT s."Id" AS sortie_id,
       (s."Versement" = 0
        AND NOT EXISTS (SELECT 1 FROM "OperationCaisseSet" o
                         WHERE o."SortieId" = s."Id"
                           AND NOT (o."TypeOperationCaisse" = 1 AND o."ClientSetId" IS NOT NULL))
       ) AS effacer_dette
  FROM "Sorties" s
 WHERE s."Id" IN (SELECT sortie_id FROM "_ReparationTauxLignes");

ALTER TABLE "LigneSorties" DISABLE TRIGGER USER;
ALTER TABLE "Sorties" DISABLE TRIGGER USER;

-- ── Lignes : le taux, la base, et la part caisse / part assuré qui en découlent ────────
-- MajLocal et MajInfTR ne sont pas recalculées : leurs drapeaux (« produit local », « sous
-- TR ») se lisent dans la base CHIFA, que la migration n'a pas. Elles valent zéro et le
-- resteront jusqu'à la signature, qui les repose depuis CHIFA.
UPDATE "LigneSorties" ls
   SET "Taux"              = r.taux,
       "BaseRemboursement" = r.base_remb,
       "MontantPS"         = ROUND(r.base_remb * r.taux, 2),
       "MtAssure"          = ls."TotalVente" - ROUND(r.base_remb * r.taux, 2)
  FROM "_ReparationTauxLignes" r
 WHERE r.ligne_id = ls."Id";

-- ── En-têtes : la répartition CHIFA, ré-agrégée depuis les lignes ──────────────────────
-- Transcription de SortieVenteChifaSet.RecalculerAggregatsLignes : la part caisse est
-- arrondie PAR LIGNE D'ORDONNANCE — un couple (CodeCNAS, PrixVente) — et non par lot,
-- c'est la granularité de CHIFA. TotalNet est volontairement absent d'ici : il est écrit
-- plus bas, triggers rallumés.
UPDATE "Sorties" s
   SET "SommePartCaisseLignes"      = a.part_caisse,
       "SommePartCaisseMedicaments" = a.part_caisse_medic,
       "SommeMajLocalLignes"        = a.maj_local,
       "SommeMajSubLignes"          = a.maj_sub,
       "TotalNonRembourse"          = a.non_rembourse,
       "EstEligibleType2"           = a.eligible_type2,
       "MontantPotentielType2"      = CASE WHEN a.eligible_type2
                                            THEN ROUND(a.part_caisse_medic * 0.10, 2) ELSE 0 END,
       "TotalTrAssure"              = a.total_vente - a.part_caisse,
       "TotalOfficine"              = a.total_commercial - (a.total_vente - a.part_caisse),
       "MontantMajorationFacture"   = GREATEST(ROUND(a.maj_sub, 2),
                                                ROUND(CASE WHEN a.eligible_type2
                                                           THEN ROUND(a.part_caisse_medic * 0.10, 2)
                                                           ELSE 0 END, 2),
                                                ROUND(a.maj_local, 2)),
       "TotalGlobalPharmacien"      = a.part_caisse + s."MontantFAE"
                                      + GREATEST(ROUND(a.maj_sub, 2),
                                                 ROUND(CASE WHEN a.eligible_type2
                                                            THEN ROUND(a.part_caisse_medic * 0.10, 2)
                                                            ELSE 0 END, 2),
                                                 ROUND(a.maj_local, 2))
  FROM (
    SELECT e.sortie_id,
           COALESCE((SELECT SUM(l."TotalVente") FROM "LigneSorties" l
                      WHERE l."SortieId" = e.sortie_id), 0) AS total_vente,
           COALESCE((SELECT SUM(l."PrixVente" * l."Qte") FROM "LigneSorties" l
                      WHERE l."SortieId" = e.sortie_id), 0) AS total_commercial,
           COALESCE((SELECT SUM(l."TotalNonRembourse") FROM "LigneSorties" l
                      WHERE l."SortieId" = e.sortie_id), 0) AS non_rembourse,
           COALESCE((SELECT SUM(l."MajLocal") FROM "LigneSorties" l
                      WHERE l."SortieId" = e.sortie_id), 0) AS maj_local,
           COALESCE((SELECT SUM(l."MajSub") FROM "LigneSorties" l
                      WHERE l."SortieId" = e.sortie_id), 0) AS maj_sub,
           COALESCE((SELECT SUM(ROUND(g.base_groupe * g.taux_groupe, 2))
                       FROM (SELECT SUM(l."BaseRemboursement") AS base_groupe,
                                    MAX(l."Taux") AS taux_groupe
                               FROM "LigneSorties" l
                              WHERE l."SortieId" = e.sortie_id AND l."IsRembourse"
                              GROUP BY l."CodeCNAS", l."PrixVente") g), 0) AS part_caisse,
           COALESCE((SELECT SUM(ROUND(g.base_groupe * g.taux_groupe, 2))
                       FROM (SELECT SUM(l."BaseRemboursement") AS base_groupe,
                                    MAX(l."Taux") AS taux_groupe
                               FROM "LigneSorties" l
                              WHERE l."SortieId" = e.sortie_id AND l."IsRembourse" AND l."IsMedic"
                              GROUP BY l."CodeCNAS", l."PrixVente") g), 0) AS part_caisse_medic,
           COALESCE((SELECT COUNT(*) > 0 AND bool_and(l."IsInfTR") FROM "LigneSorties" l
                      WHERE l."SortieId" = e.sortie_id AND l."IsRembourse"), false) AS eligible_type2
      FROM "_ReparationTauxEntetes" e
  ) a
 WHERE a.sortie_id = s."Id";

ALTER TABLE "Sorties" ENABLE TRIGGER USER;
ALTER TABLE "LigneSorties" ENABLE TRIGGER USER;

-- ── La dette : TotalNet écrit SEUL, triggers rallumés ─────────────────────────────────
-- TotalNet = TotalTrAssure − TotalRemise (SortieVenteChifaSet.RecalculerAggregatsLignes).
-- GREATEST(…, 0) : une remise supérieure à la part assuré ne doit pas retourner le signe et
-- transformer une dette effacée en avoir. L'UPDATE ne porte que sur cette colonne, pour que
-- trg_sorties_to_ops_upd rejoue les opérations de la vente sur un en-tête déjà juste.
UPDATE "Sorties" s
   SET "TotalNet" = GREATEST(s."TotalTrAssure" - s."TotalRemise", 0)
  FROM "_ReparationTauxEntetes" e
 WHERE e.sortie_id = s."Id"
   AND e.effacer_dette
   AND s."TotalNet" <> GREATEST(s."TotalTrAssure" - s."TotalRemise", 0);

INSERT INTO "AnalyticsRecomputeQueue"("SortieId")
SELECT DISTINCT sortie_id FROM "_ReparationTauxEntetes";

DROP TABLE "_ReparationTauxLignes";
DROP TABLE "_ReparationTauxEntetes";
""";

    /// <summary>
    /// Runs the whole script as one SQL command. In the header step, each (CodeCNAS, PrixVente)
    /// group takes its summed base times its MAX(Taux) and is rounded once. Two lines with a base
    /// of 10.005 at a rate of 1 give 20.01, where rounding each line would give 20.02. The type-2
    /// bonus is 10% of the medicine share, and only when at least one reimbursed line exists and
    /// every reimbursed line is IsInfTR. MontantMajorationFacture keeps the largest of the three
    /// majorations: for example, maj_sub 5, a bonus of 30 on a medicine share of 300, and maj_local
    /// 0 give 30. The TotalNet update skips rows whose value already matches, so the update
    /// triggers fire only on headers that actually change.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(Script);

    /// <summary>
    /// Down is empty, so rolling back this migration leaves the repaired rates, line shares, header
    /// totals and queued analytics entries as they were written.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
