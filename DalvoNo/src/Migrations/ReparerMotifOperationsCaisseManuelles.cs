using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260906171114_ReparerMotifOperationsCaisseManuelles")]
    public partial class ReparerMotifOperationsCaisseManuelles : Migration
    {
        // Réaffecte les écritures manuelles restées à "Vente libre" :
        // - Entrée (TypeOperationCaisse = 0), à "Vente libre" -> à "Alimentation
        //   de la caisse" (MotifOperationCaisse = 9) ;
        // - Sortie, à "Vente libre" -> à "Retrait de la caisse"
        //   (MotifOperationCaisse = 8).
        // Seules les écritures encore à "Vente libre" exactement (valeur 0) sont
        // touchées. Les écritures rattachées à une vente, un client ou un achat
        // client (SortieId / ClientSetId / EntreesAchatClientSetId non nuls) ne
        // sont pas modifiées. Les triggers utilisateur de la table sont
        // désactivés le temps de l'opération.
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The UPDATE runs inside the migration transaction, so if it fails, the trigger
            // disable rolls back with it and user triggers are not left off. Any
            // TypeOperationCaisse other than 0 falls into ELSE and becomes 8, not only the exit
            // value. Reclassified rows no longer match MotifOperationCaisse = 0, so running the
            // statement again changes nothing.
            migrationBuilder.Sql(@"
ALTER TABLE ""OperationCaisseSet"" DISABLE TRIGGER USER;

UPDATE ""OperationCaisseSet""
SET ""MotifOperationCaisse"" = CASE ""TypeOperationCaisse""
                                  WHEN 0 THEN 9   -- Entrée  → Alimentation de la caisse
                                  ELSE 8          -- Sortie  → Retrait de la caisse
                              END
WHERE ""MotifOperationCaisse"" = 0                -- resté à la valeur par défaut, VenteLibre
  AND ""SortieId"" IS NULL
  AND ""ClientSetId"" IS NULL
  AND ""EntreesAchatClientSetId"" IS NULL;

ALTER TABLE ""OperationCaisseSet"" ENABLE TRIGGER USER;
", suppressTransaction: false);
        }

        // Annulation : remet à "Vente libre" toutes les écritures non rattachées
        // dont le motif est "Alimentation de la caisse" ou "Retrait de la
        // caisse", y compris celles saisies avec ces motifs après la réparation.
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Triggers are disabled and re-enabled in the same script as in Up, so the reset fires
            // no user trigger logic. Rows linked to a sale, client or client purchase stay at 8 or
            // 9.
            migrationBuilder.Sql(@"
ALTER TABLE ""OperationCaisseSet"" DISABLE TRIGGER USER;

UPDATE ""OperationCaisseSet""
SET ""MotifOperationCaisse"" = 0
WHERE ""MotifOperationCaisse"" IN (8, 9)
  AND ""SortieId"" IS NULL
  AND ""ClientSetId"" IS NULL
  AND ""EntreesAchatClientSetId"" IS NULL;

ALTER TABLE ""OperationCaisseSet"" ENABLE TRIGGER USER;
", suppressTransaction: false);
        }
    }
}
