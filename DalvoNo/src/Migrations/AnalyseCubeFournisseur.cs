using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    public partial class AnalyseCubeFournisseur : Migration
    {
        /// <summary>
        /// This class has no [Migration] id, so EF never applies it, and its body is missing from
        /// the sources: what it added is part of the schema that InitialPostgres.Up creates.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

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
