using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261113234857_CentraleAnnoncesRemiseHorizon")]
    public partial class CentraleAnnoncesRemiseHorizon : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1. Marquer les annonces existantes en RemiseSite comme remises (statut 'Ajustee')
            //    Pas de mise à jour de la colonne EnergieAffectee
            migrationBuilder.Sql(@"
                UPDATE ""F_CA_Annonce"" 
                SET ""Statut"" = 'Ajustee'
                WHERE ""Origine"" = 'RemiseSite';
            ");

            // 2. Change HashMatch unique index (drop old, add with BoiteResultatId)
            migrationBuilder.DropIndex(
                name: "IX_F_CA_Annonce_Hash",
                table: "F_CA_Annonce");

            // The same name is reused, so the old index must be dropped first. Rows with a null
            // BoiteResultatId fall outside the filter and get no uniqueness check on Hash.
            migrationBuilder.CreateIndex(
                name: "IX_F_CA_Annonce_Hash",
                table: "F_CA_Annonce",
                columns: new[] { "BoiteResultatId", "Hash" },
                unique: true,
                filter: "\"BoiteResultatId\" IS NOT NULL");
        }

        /// <summary>
        /// Down does not revert the Statut update made in Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restoration of the old single Hash index
            migrationBuilder.DropIndex(
                name: "IX_F_CA_Annonce_Hash",
                table: "F_CA_Annonce");

            // Recreating the global unique index fails if rows in different boxes now share a
            // Hash, so such duplicates must be removed before rolling back.
            migrationBuilder.CreateIndex(
                name: "IX_F_CA_Annonce_Hash",
                table: "F_CA_Annonce",
                column: "Hash",
                unique: true,
                filter: "\"Hash\" IS NOT NULL");
        }
    }
}
