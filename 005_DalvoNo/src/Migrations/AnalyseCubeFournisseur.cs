using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    public partial class AnalyseCubeFournisseur : Migration
    {
        /// <summary>
        /// Down reverses the supplier analysis step; rows in both removed structures are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("AggVentesFournisseur");
            // Dropping the column discards every stored supplier reference in FaitVentes.
            migrationBuilder.DropColumn("FournisseurId", "FaitVentes");
        }
    }
}
