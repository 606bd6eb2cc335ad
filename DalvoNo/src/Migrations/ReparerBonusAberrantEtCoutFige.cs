/*
 * EF Core migration that repairs, once, the purchase lots whose stored net cost is negative, and
 * the sales already drawn from them, by running a single PostgreSQL script. The script first
 * copies the affected lots into a scratch table. It then resets their bonus and discount, sets the
 * net cost back to the purchase price incl. tax, recomputes the margins and appends a note to
 * Observation. Sales lines with a negative cost are then aligned on the repaired lot, and their
 * sale headers get their margin recomputed. The order matters: step 2 reads the lot's "Net" as
 * step 1 left it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

/// <summary>
/// Neutralise, pour les lots marqués <c>Net &lt; 0</c>, le bonus aberrant qui a fait passer
/// le coût de revient sous zéro, en laissant une trace dans l'<c>Observation</c>. Réaligne
/// ensuite le coût figé (<c>PrixAchat</c>, <c>TotalMajoration</c>) des ventes déjà sorties
/// de ces lots ainsi que la marge d'en-tête (<c>Sorties.TotalMarge</c>). Les triggers
/// utilisateur sont désactivés pendant les mises à jour ; les entrées et sorties concernées
/// sont poussées dans les files de recalcul.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260829125352_ReparerBonusAberrantEtCoutFige")]
public partial class ReparerBonusAberrantEtCoutFige : Migration
{
    /// <summary>
    /// Scratch tables are dropped first so that a rerun after a failure starts from a clean state.
    /// Example lot: PrixVente 12, PrixAchatTtc 10, Qte 3 gives MargeReelle 2, MargeReellePourcent
    /// 0.2 and TotalMargeReelle 6. A sales line on that lot with TotalVente 36 and Qte 3 gets
    /// TotalMajoration 36 − 10×3 = 6. For TypeBonus 0 and value 5, the note reads "[bonus aberrant
    /// neutralisé : ristourne 5.00 → 0]". Any other type than 0 or 1 is labelled "UG qté". User
    /// triggers are off only around the UPDATEs, so the recomputation goes through the queues.
    /// </summary>
    public const string Script = """

DROP TABLE IF EXISTS "_ReparationBonusAberrant";
DROP TABLE IF EXISTS "_ReparationCoutBonusAberrant";

-- ── 1. Les LOTS dont le bonus a fait passer le coût de revient sous zéro ──
CREATE TABLE "_ReparationBonusAberrant" AS
SELECT l."Id"           AS lot_id,
       l."EntreeId"     AS entree_id,
       l."PrixAchatTtc" AS cout_reel,
       l."TypeBonus"    AS ancien_type,
       l."ValeurBonus"  AS ancienne_valeur
  FROM "LigneEntrees" l
 WHERE l."Net" < 0;

ALTER TABLE "LigneEntrees" DISABLE TRIGGER USER;

UPDATE "LigneEntrees" l
   SET "ValeurBonus"         = 0,
       "Remise"              = 0,
       "Net"                 = r.cout_reel,
       "MargeReelle"         = round(l."PrixVente" - r.cout_reel, 2),
       "MargeReellePourcent" = CASE WHEN r.cout_reel = 0 THEN 0
                                     ELSE round(l."PrixVente" - r.cout_reel, 2) / r.cout_reel END,
       "TotalRemise"         = 0,
       "TotalNet"            = l."TotalTtc",
       "TotalMargeReelle"    = round(round(l."PrixVente" - r.cout_reel, 2) * l."Qte", 2),
       -- Trace de ce qui a été effacé : sans elle, la réparation serait une réécriture
       -- silencieuse de données comptables et le pharmacien ne pourrait pas ressaisir
       -- l'avantage réellement consenti.
       "Observation"         = CASE WHEN COALESCE(l."Observation", '') = '' THEN '' ELSE l."Observation" || ' ' END
                                 || '[bonus aberrant neutralisé : '
                                 || CASE r.ancien_type WHEN 0 THEN 'ristourne'
                                                       WHEN 1 THEN 'UG %'
                                                       ELSE 'UG qté' END
                                 || ' ' || trim(to_char(r.ancienne_valeur, 'FM999999999990.00'))
                                 || ' → 0]'
  FROM "_ReparationBonusAberrant" r
 WHERE r.lot_id = l."Id";

ALTER TABLE "LigneEntrees" ENABLE TRIGGER USER;

-- Les faits d'ACHAT ont figé le TotalNet de la ligne (AchatsAggregator lit l."TotalNet",
-- pas l."Net") : sans ré-agrégation, FaitAchats et AggAchatsJour garderaient le montant
-- absurde. File DISTINCTE de celle des ventes, et clé DISTINCTE — l'entrée, pas la sortie.
INSERT INTO "AchatsRecomputeQueue"("EntreeId")
SELECT DISTINCT entree_id FROM "_ReparationBonusAberrant";

-- ── 2. Le coût FIGÉ sur les ventes déjà sorties de ces lots ──
-- Après l'étape 1 : le lot porte désormais son vrai coût, on s'y réaligne. La garde
-- "Net" >= 0 laisse tranquille une vente adossée à un lot qu'on n'aurait pas su réparer.
CREATE TABLE "_ReparationCoutBonusAberrant" AS
SELECT ls."Id" AS ligne_id, ls."SortieId" AS sortie_id, le."Net" AS cout_reel
  FROM "LigneSorties" ls
  JOIN "LigneEntrees" le ON le."Id" = ls."LigneEntreesId"
 WHERE ls."PrixAchat" < 0
   AND le."Net" >= 0;

ALTER TABLE "LigneSorties" DISABLE TRIGGER USER;
ALTER TABLE "Sorties" DISABLE TRIGGER USER;

UPDATE "LigneSorties" ls
   SET "PrixAchat"       = r.cout_reel,
       "TotalMajoration" = ls."TotalVente" - r.cout_reel * ls."Qte"
  FROM "_ReparationCoutBonusAberrant" r
 WHERE r.ligne_id = ls."Id";

-- Marge d'en-tête = somme des marges de SES lignes (cf. SortieEntityViewModel), donc
-- recalculée sur toutes les lignes de la vente, pas seulement celles qu'on vient de corriger.
UPDATE "Sorties" s
   SET "TotalMarge" = COALESCE((SELECT SUM(l."TotalMajoration")
                                   FROM "LigneSorties" l
                                  WHERE l."SortieId" = s."Id"), 0)
 WHERE s."Id" IN (SELECT DISTINCT sortie_id FROM "_ReparationCoutBonusAberrant");

ALTER TABLE "Sorties" ENABLE TRIGGER USER;
ALTER TABLE "LigneSorties" ENABLE TRIGGER USER;

INSERT INTO "AnalyticsRecomputeQueue"("SortieId")
SELECT DISTINCT sortie_id FROM "_ReparationCoutBonusAberrant";

DROP TABLE "_ReparationBonusAberrant";
DROP TABLE "_ReparationCoutBonusAberrant";
""";

    /// <summary>
    /// The whole script goes through as one raw SQL operation. It depends on PostgreSQL syntax:
    /// UPDATE … FROM, DISABLE TRIGGER USER and to_char.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(Script);

    /// <summary>
    /// Rolling back changes no data. The erased bonus values then survive only in the text appended
    /// to Observation.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Aucun chemin de retour : le bonus aberrant DOIT disparaître.
    }
}
