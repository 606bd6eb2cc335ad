using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Recalage des ventes deja enregistrees : chaque ligne de vente est realignee sur le cout
    /// historique du lot effectivement attribue.
    ///
    /// Pour chaque ligne de vente dont [PrixAchat] differe du cout du lot rattache :
    ///   - [PrixAchat]      := cout du lot (LigneEntrees.Net)
    ///   - [TotalMajoration]:= [TotalVente] - PrixAchat * Qte   (marge de la ligne)
    ///
    /// Puis on recalcule [Sorties].[TotalMarge] (somme des marges des lignes) pour les ventes
    /// touchees, et on les place dans la file de recalcul analytique.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261109120000_RecalerCoutVentesSurLots")]
    public partial class RecalerCoutVentesSurLots : Migration
    {
        /// <summary>
        /// Runs as one batch: the work table fixes the set of changed lines before any update, so
        /// the header totals and the analytics queue cover exactly the sales whose lines were
        /// realigned. Lines whose batch cost is zero or less are never touched.
        /// </summary>
        public const string Script = """

            DROP TABLE IF EXISTS "_RecalageCoutVentes";

            CREATE TABLE "_RecalageCoutVentes" AS
            SELECT ls."Id" AS ligne_id, ls."SortieId" AS sortie_id, le."Net" AS cout_lot
              FROM "LigneSorties" ls
              JOIN "LigneEntrees" le ON le."Id" = ls."LigneEntreesId"
             WHERE ls."PrixAchat" <> le."Net"
               AND le."Net" > 0;

            ALTER TABLE "LigneSorties" DISABLE TRIGGER USER;
            ALTER TABLE "Sorties" DISABLE TRIGGER USER;

            UPDATE "LigneSorties" ls
               SET "PrixAchat"       = r.cout_lot,
                   "TotalMajoration" = ls."TotalVente" - r.cout_lot * ls."Qte"
              FROM "_RecalageCoutVentes" r
             WHERE r.ligne_id = ls."Id";

            -- Marge d'en-tête = somme des marges de SES lignes (cf. SortieEntityViewModel), donc
            -- recalculée sur toutes les lignes de la vente, pas seulement celles qu'on vient de corriger.
            UPDATE "Sorties" s
               SET "TotalMarge" = COALESCE((SELECT SUM(l."TotalMajoration")
                                               FROM "LigneSorties" l
                                              WHERE l."SortieId" = s."Id"), 0)
             WHERE s."Id" IN (SELECT DISTINCT sortie_id FROM "_RecalageCoutVentes");

            ALTER TABLE "Sorties" ENABLE TRIGGER USER;
            ALTER TABLE "LigneSorties" ENABLE TRIGGER USER;

            INSERT INTO "AnalyticsRecomputeQueue"("SortieId")
            SELECT DISTINCT r.sortie_id
              FROM "_RecalageCoutVentes" r
              JOIN "Sorties" s ON s."Id" = r.sortie_id
             WHERE s."Discriminator" IN ('SortieVenteLibreSet', 'SortieVenteChifaSet', 'Preparation');

            DROP TABLE "_RecalageCoutVentes";
            """;

        /// <summary>
        /// Kept inside the migration transaction, so the trigger disabling and the updates commit
        /// or roll back together; a failure never leaves triggers disabled. Because every matched
        /// line gets its cost set to the batch cost, the filter excludes it on a rerun.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
            => migrationBuilder.Sql(Script, suppressTransaction: false);

        /// <summary>
        /// Left empty because the prior purchase costs and margins are overwritten without a copy.
        /// Reverting the migration leaves the recalculated amounts in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Les montants d'origine ne sont pas conserves : pas de rollback possible.
        }
    }
}
