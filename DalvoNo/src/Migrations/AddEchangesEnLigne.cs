using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AddEchangesEnLigne : Migration
    {
        /// <summary>
        /// This class has no [Migration] id, so EF never applies it, and its body is missing from
        /// the sources: what it added is part of the schema that InitialPostgres.Up creates.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every exchange and partnership row in these tables is discarded for good.
            migrationBuilder.DropTable(
                name: "EchangeEntrants");

            migrationBuilder.DropTable(
                name: "EchangeOutbox");

            migrationBuilder.DropTable(
                name: "PartenariatsPortail");

            // Indexes go before the columns they cover. PostgreSQL drops an index together with
            // its column, so running DropIndex afterwards would fail on a missing index.
            migrationBuilder.DropIndex(
                name: "IX_Sorties_TransfertPortailId",
                table: "Sorties");

            migrationBuilder.DropIndex(
                name: "IX_PharmaciePartenaireSet_PortalPharmacieId",
                table: "PharmaciePartenaireSet");

            migrationBuilder.DropIndex(
                name: "IX_EntreeSet_TransfertPortailId",
                table: "EntreeSet");

            // Stored transfer links and statuses are lost here; applying Up again does not bring
            // them back.
            migrationBuilder.DropColumn(
                name: "TransfertPortailId",
                table: "Sorties");

            migrationBuilder.DropColumn(
                name: "TransfertPortailStatut",
                table: "Sorties");

            migrationBuilder.DropColumn(
                name: "PortalPharmacieId",
                table: "PharmaciePartenaireSet");

            migrationBuilder.DropColumn(
                name: "TransfertPortailId",
                table: "EntreeSet");
        }
    }
}
