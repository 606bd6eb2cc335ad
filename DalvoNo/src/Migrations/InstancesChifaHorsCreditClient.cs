using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Les « chifa achats en instance » crédités, encaissés plus tard, apparaissent dans le « Chifa
    /// crédités » du journal de caisse du jour de l'encaissement (<c>JournalVentesCreditsPartie</c>).
    /// Cette catégorie l'affichait aussi dans la partie « Opérations manuelles », d'où des comptes
    /// (« Mouvements ») en double avec le total : la ligne d'encaissement (versement) de telles sorties
    /// est retirée de « Opérations manuelles » et du journal-live des ventes (le client d'origine
    /// portait les lignes crédit/bénéfice : on t'encaisse, donc seul le versement sans client compte).
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260926100000_InstancesChifaHorsCreditClient")]
    public partial class InstancesChifaHorsCreditClient : Migration
    {
        /// <summary>
        /// Null IsInstance or IsInstanceReglee counts as false. Type 1 lines are deleted, and type
        /// 0 payments only lose their client. Cancellations are found through OperationAnnuleeId
        /// and follow their payment. The CTE reads all rows before the update clears ClientSetId,
        /// so each cancellation still matches. A rerun finds no rows with a client, so it changes
        /// nothing.
        /// </summary>
        public const string SqlUp = """
DELETE FROM "OperationCaisseSet" o
USING "Sorties" s
WHERE o."SortieId" = s."Id"
  AND s."Discriminator" = 'SortieVenteChifaSet'
  AND COALESCE(s."IsInstance", false) AND NOT COALESCE(s."IsInstanceReglee", false)
  AND o."ClientSetId" IS NOT NULL
  AND o."TypeOperationCaisse" = 1;

WITH versements AS (
    SELECT o."Id"
    FROM "OperationCaisseSet" o
    JOIN "Sorties" s ON s."Id" = o."SortieId"
    WHERE s."Discriminator" = 'SortieVenteChifaSet'
      AND COALESCE(s."IsInstance", false) AND NOT COALESCE(s."IsInstanceReglee", false)
      AND o."ClientSetId" IS NOT NULL
      AND o."TypeOperationCaisse" = 0
)
UPDATE "OperationCaisseSet" o
SET "ClientSetId" = NULL,
    "MotifOperationCaisse" = 1
WHERE o."Id" IN (SELECT "Id" FROM versements)
   OR o."OperationAnnuleeId" IN (SELECT "Id" FROM versements);
""";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(SqlUp);
        }

        /// <summary>
        /// Left empty: rolling back restores neither the deleted lines nor the client links.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
