/*
 * Applies a schema change with Entity Framework Core: Up adds a non-null boolean flag to Produits,
 * a non-null integer setting to Parametres, and a partial index over flagged products, while Down
 * removes them in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#pragma warning disable CS8981 // The type name only contains lower-cased ascii characters. Such names may become reserved for the language.

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261115113007_QteManuelleParProduit")]
    public partial class QteManuelleParProduit : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows are filled with false, so no product carries the flag right after
            // upgrading.
            migrationBuilder.AddColumn<bool>(
                name: "QteModifiableManuellement",
                table: "Produits",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing Parametres rows receive 0 as their mode value.
            migrationBuilder.AddColumn<int>(
                name: "ModeQteManuelleSortie",
                table: "Parametres",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The quoted column as filter indexes only rows where the flag is true, keeping the
            // index small.
            migrationBuilder.CreateIndex(
                name: "IX_Produits_QteModifiableManuellement",
                table: "Produits",
                column: "QteModifiableManuellement",
                filter: "\"QteModifiableManuellement\"");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first because it is built on the column dropped next.
            migrationBuilder.DropIndex(
                name: "IX_Produits_QteModifiableManuellement",
                table: "Produits");

            migrationBuilder.DropColumn(
                name: "QteModifiableManuellement",
                table: "Produits");

            // Dropping discards stored values; reapplying Up resets every row to 0.
            migrationBuilder.DropColumn(
                name: "ModeQteManuelleSortie",
                table: "Parametres");
        }
    }
}
