using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    // Répare le "prix pharmacie" (PrixAchat sur LigneSorties) des ventes facturées sur une
    // commande d'échange reçue : il est réaligné sur le coût réel d'entrée (Net de la ligne d'entrée).
    [DbContext(typeof(AppDbContext))]
    [Migration("20260816225428_ReparerCoutFigeVentesEchangeRecu")]
    public partial class ReparerCoutFigeVentesEchangeRecu : Migration
    {
        /// <summary>
        /// The scratch table records affected lines before PrixAchat changes; afterwards they equal
        /// Net and could no longer be found for the header totals and queue. Rows where either side
        /// is NULL fail the &lt;&gt; test and are skipped, and a rerun selects nothing new. Line
        /// margin example: TotalVente 120, Net 8, Qte 10 gives TotalMajoration 40. User triggers
        /// are off only during the two updates and back on before the queue insert.
        /// </summary>
        public const string Script = """

            DROP TABLE IF EXISTS "_ReparationCoutEchange";

            CREATE TABLE "_ReparationCoutEchange" AS
            SELECT ls."Id" AS ligne_id, ls."SortieId" AS sortie_id, le."Net" AS cout_reel
              FROM "LigneSorties" ls
              JOIN "LigneEntrees" le ON le."Id" = ls."LigneEntreesId"
              JOIN "EntreeSet"    e  ON e."Id"  = le."EntreeId"
             WHERE e."EntreeType" = 'EntreesEchangeRecuSet'
               AND ls."PrixAchat" <> le."Net";

            ALTER TABLE "LigneSorties" DISABLE TRIGGER USER;
            ALTER TABLE "Sorties" DISABLE TRIGGER USER;

            UPDATE "LigneSorties" ls
               SET "PrixAchat"       = r.cout_reel,
                   "TotalMajoration" = ls."TotalVente" - r.cout_reel * ls."Qte"
              FROM "_ReparationCoutEchange" r
             WHERE r.ligne_id = ls."Id";

            -- Marge d'en-tête = somme des marges de SES lignes (cf. SortieEntityViewModel), donc
            -- recalculée sur toutes les lignes de la vente, pas seulement celles qu'on vient de corriger.
            UPDATE "Sorties" s
               SET "TotalMarge" = COALESCE((SELECT SUM(l."TotalMajoration")
                                              FROM "LigneSorties" l
                                             WHERE l."SortieId" = s."Id"), 0)
             WHERE s."Id" IN (SELECT DISTINCT sortie_id FROM "_ReparationCoutEchange");

            ALTER TABLE "Sorties" ENABLE TRIGGER USER;
            ALTER TABLE "LigneSorties" ENABLE TRIGGER USER;

            INSERT INTO "AnalyticsRecomputeQueue"("SortieId")
            SELECT DISTINCT sortie_id FROM "_ReparationCoutEchange";

            DROP TABLE "_ReparationCoutEchange";
            """;

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script runs as-is, with no parameters.
            migrationBuilder.Sql(Script);
        }

        /// <summary>
        /// Rolling back leaves the corrected costs and margins in place, since the old values are
        /// not kept anywhere.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Correction des données une fois pour toutes : il n'y a rien à restaurer à l'identique
            // (l'ancienne valeur était précisément celle que la migration vient d'effacer).
        }
    }
}
