using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

/// <summary>
/// Corrige les lignes de vente (sorties) enregistrées avec un coût d'achat nul (<c>PrixAchat = 0</c>)
/// alors que la ligne d'entrée liée (<c>LigneEntrees</c>) porte un coût payé <c>Net</c> réellement positif.
///
/// Le coût de la ligne d'entrée liée est repris tel quel, puis
/// <c>TotalMajoration = TotalVente - coût réel * Qte</c>. La marge d'en-tête de chaque vente touchée
/// est recalculée et la vente est mise en file de recalcul des statistiques.
///
/// Pas de <c>Down</c> : la sur-estimation passée n'est pas reconstructible fidèlement.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260902230000_ReparerCoutVentesChifaProjecteurs")]
public class ReparerCoutVentesChifaProjecteurs : Migration
{
    /// <summary>
    /// The staging table records the affected lines before the update sets PrixAchat away from 0,
    /// so the header update and the queue insert still see the same set. Lines without a linked
    /// entry, or with Net &lt;= 0, stay untouched. For example, TotalVente 500, Net 120 and Qte 3
    /// give TotalMajoration 500 - 360 = 140. On a rerun, corrected lines no longer match, and the
    /// initial DROP clears a leftover staging table.
    /// </summary>
    public const string Script = """

DROP TABLE IF EXISTS "_ReparationCoutChifaProj";

CREATE TABLE "_ReparationCoutChifaProj" AS
SELECT ls."Id" AS ligne_id, ls."SortieId" AS sortie_id, le."Net" AS cout_reel
  FROM "LigneSorties" ls
  JOIN "LigneEntrees" le ON le."Id" = ls."LigneEntreesId"
 WHERE ls."PrixAchat" = 0
   AND le."Net" > 0;

ALTER TABLE "LigneSorties" DISABLE TRIGGER USER;
ALTER TABLE "Sorties" DISABLE TRIGGER USER;

UPDATE "LigneSorties" ls
   SET "PrixAchat"       = r.cout_reel,
       "TotalMajoration" = ls."TotalVente" - r.cout_reel * ls."Qte"
  FROM "_ReparationCoutChifaProj" r
 WHERE r.ligne_id = ls."Id";

-- Marge d'en-tête = somme des marges de SES lignes (cf. SortieEntityViewModel), donc
-- recalculée sur toutes les lignes de la vente, pas seulement celles qu'on vient de corriger.
UPDATE "Sorties" s
   SET "TotalMarge" = COALESCE((SELECT SUM(l."TotalMajoration")
                                   FROM "LigneSorties" l
                                  WHERE l."SortieId" = s."Id"), 0)
 WHERE s."Id" IN (SELECT DISTINCT sortie_id FROM "_ReparationCoutChifaProj");

ALTER TABLE "Sorties" ENABLE TRIGGER USER;
ALTER TABLE "LigneSorties" ENABLE TRIGGER USER;

INSERT INTO "AnalyticsRecomputeQueue"("SortieId")
SELECT DISTINCT sortie_id FROM "_ReparationCoutChifaProj";

DROP TABLE "_ReparationCoutChifaProj";
""";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Keeping the transaction lets PostgreSQL roll back the trigger disabling together with
        // the updates if any statement fails, so triggers are not left off.
        migrationBuilder.Sql(Script, suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Non réversible : l'écart de coût corrigé ici ne peut pas être reconstruit fidèlement.
    }
}
