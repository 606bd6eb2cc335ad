using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    // Supprimer le watermark des tables auxiliaires du catalogue (DCI, NomMarque,
    // Fabricants, etc.) force un full-load au prochain cycle de synchronisation.
    [DbContext(typeof(AppDbContext))]
    [Migration("20260930120000_ReparerWatermarksCatalogueSync")]
    public partial class ReparerWatermarksCatalogueSync : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows whose EntityType matches one of these fully qualified type names are
            // removed, so a renamed mirror class would keep its old marker. Running this against a
            // table with no matching rows deletes nothing.
            migrationBuilder.Sql(@"
                DELETE FROM ""SyncMetadata""
                WHERE ""EntityType"" IN (
                    'DalvoNo.Models.SyncMirror.DCI',
                    'DalvoNo.Models.SyncMirror.NomMarque',
                    'DalvoNo.Models.SyncMirror.Fabricant',
                    'DalvoNo.Models.SyncMirror.Forme',
                    'DalvoNo.Models.SyncMirror.Categorie',
                    'DalvoNo.Models.SyncMirror.AttributDefinition',
                    'DalvoNo.Models.SyncMirror.Substance'
                );
            ");
        }

        /// <summary>
        /// Deleted markers cannot be rebuilt here, and the next sync recreates them anyway.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Non annulable : rien a restaurer.
        }
    }
}
