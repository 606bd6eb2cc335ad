/*
 * Moves the per-package unit count column from the Medicaments and Parapharmacies tables onto
 * Produits, copying each value to the Produits row with the same Id before dropping the old
 * columns; Down reverses the move the same way. In both directions the order is add, copy, then
 * drop, so the values are moved before the source column disappears.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Migration("20260823090000_NbrUnitesParConditionnementSurProduit")]
    public partial class NbrUnitesParConditionnementSurProduit : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with default 0, so existing Produits rows get 0 and only
            // rows matched by the updates below receive a real value.
            migrationBuilder.AddColumn<int>(
                name: "NbrUnitesParConditionnement",
                table: "Produits",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Migrer les valeurs existantes depuis Medicaments et Parapharmacies
            migrationBuilder.Sql(@"
                UPDATE ""Produits"" p
                SET ""NbrUnitesParConditionnement"" = m.""NbrUnitesParConditionnement""
                FROM ""Medicaments"" m
                WHERE m.""Id"" = p.""Id"";");

            // Runs after the Medicaments copy, so a Produits Id present in both child tables ends
            // up with the Parapharmacies value.
            migrationBuilder.Sql(@"
                UPDATE ""Produits"" p
                SET ""NbrUnitesParConditionnement"" = pp.""NbrUnitesParConditionnement""
                FROM ""Parapharmacies"" pp
                WHERE pp.""Id"" = p.""Id"";");

            // Safe to drop only now that both UPDATE statements have copied the values into
            // Produits.
            migrationBuilder.DropColumn(
                name: "NbrUnitesParConditionnement",
                table: "Medicaments");

            migrationBuilder.DropColumn(
                name: "NbrUnitesParConditionnement",
                table: "Parapharmacies");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "NbrUnitesParConditionnement",
                table: "Medicaments",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "NbrUnitesParConditionnement",
                table: "Parapharmacies",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Child rows with no matching Produits Id keep the default 0 from the AddColumn calls
            // above.
            migrationBuilder.Sql(@"
                UPDATE ""Medicaments"" m
                SET ""NbrUnitesParConditionnement"" = p.""NbrUnitesParConditionnement""
                FROM ""Produits"" p
                WHERE p.""Id"" = m.""Id"";");

            migrationBuilder.Sql(@"
                UPDATE ""Parapharmacies"" pp
                SET ""NbrUnitesParConditionnement"" = p.""NbrUnitesParConditionnement""
                FROM ""Produits"" p
                WHERE p.""Id"" = pp.""Id"";");

            // Dropped last so that the two UPDATE statements above can still read from it.
            migrationBuilder.DropColumn(
                name: "NbrUnitesParConditionnement",
                table: "Produits");
        }
    }
}
