using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260915220000_ReparerTauxLignesInstancesChifaReglees")]
    public partial class ReparerTauxLignesInstancesChifaReglees : Migration
    {
        /// <summary>
        /// The affected lines are snapshotted before the UPDATE because the UPDATE makes Taux and
        /// MontantPS non-zero. Without the snapshot, the later queue insert could no longer find
        /// those sales. For the same reason, a second run matches no rows. The base uses TarifRef
        /// only when it applies and is positive and below PrixVente. For example, with PrixVente
        /// 200, TarifRef 150 and 2 reimbursed units, the base is 300. If TP is 0.8, MontantPS is
        /// 240 and MtAssure is TotalVente minus 240.
        /// </summary>
        public const string Script = @"
DROP TABLE IF EXISTS ""_ReparationTauxLignesReglees"";

CREATE TABLE ""_ReparationTauxLignesReglees"" AS
SELECT ls.""Id"" AS ligne_id,
       ls.""SortieId"" AS sortie_id,
       c.""TP"" AS taux,
       (CASE WHEN ls.""ApplicTR"" AND ls.""TarifRef"" > 0 AND ls.""TarifRef"" < ls.""PrixVente""
             THEN ls.""TarifRef"" ELSE ls.""PrixVente"" END) * ls.""QteRemboursee"" AS base_remb
  FROM ""LigneSorties"" ls
  JOIN ""Sorties"" s ON s.""Id"" = ls.""SortieId""
  JOIN ""Clients"" c ON c.""Id"" = s.""ClientSetId""
 WHERE s.""Discriminator"" = 'SortieVenteChifaSet'
   AND s.""IsInstance"" AND s.""IsInstanceReglee""
   AND ls.""Discriminator"" = 'LigneSortieChifaSet'
   AND ls.""IsRembourse""
   AND ls.""Taux"" = 0
   AND ls.""MontantPS"" = 0
   AND c.""TP"" > 0;

ALTER TABLE ""LigneSorties"" DISABLE TRIGGER USER;

-- MajLocal et MajInfTR ne sont pas recalculées : leurs drapeaux se lisent dans la base
-- CHIFA, que la migration n'a pas. Elles valent zéro et le restent.
UPDATE ""LigneSorties"" ls
   SET ""Taux""              = r.taux,
       ""BaseRemboursement"" = r.base_remb,
       ""MontantPS""         = ROUND(r.base_remb * r.taux, 2),
       ""MtAssure""          = ls.""TotalVente"" - ROUND(r.base_remb * r.taux, 2)
  FROM ""_ReparationTauxLignesReglees"" r
 WHERE r.ligne_id = ls.""Id"";

ALTER TABLE ""LigneSorties"" ENABLE TRIGGER USER;

INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
SELECT DISTINCT sortie_id FROM ""_ReparationTauxLignesReglees"";

DROP TABLE ""_ReparationTauxLignesReglees"";";

        /// <summary>
        /// Down is empty and the previous zero values are not saved anywhere, so rolling back
        /// leaves the repaired lines as they are.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Les instances CHIFA déjà réglées ont reçu taux = 0 sur leurs lignes
            // remboursées. On remet le taux porté par la carte et on recalcule la base
            // de remboursement, la part PS et la part assurée.
            //
            // Les colonnes MontantPHA/MF/Autre et MajLocal/MajInfTR ne sont pas touchées :
            // MajLocal et MajInfTR se lisent dans la base CHIFA, que la migration n'a pas.
            // Elles valent zéro pour ces lignes et le restent.
            //
            // Les triggers utilisateur de LigneSorties sont désactivés pendant l'UPDATE ;
            // le recalcul des sorties touchées est remis dans la file d'analytique.
            migrationBuilder.Sql(Script);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
