/*
 * Adds three columns to StockEntryLines to track lines changed after their entry's closure, plus
 * two indexes: one filtered to flagged rows only, and one composite index on ProductId and
 * FinalizedAt. Up creates the columns before the filtered index that reads IsModifiedAfterClosure,
 * and Down reverses that order. Existing rows get false for the flag and null for the other two
 * columns, so no backfill is required.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261107233520_ClotureEntreesEtBlocagesVente")]
    public partial class ClotureEntreesEtBlocagesVente : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Clôture d'entrée (30/11/2026) : traçabilité des lignes modifiées/ajoutées APRÈS
            // proclamation de l'entrée par un pharmacien. 3 colonnes, zéro impact rétroactif.
            migrationBuilder.AddColumn<bool>(
                name: "IsModifiedAfterClosure",
                table: "StockEntryLines",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The column is nullable and limited to 10 characters by both its SQL type and
            // maxLength, so longer values do not fit.
            migrationBuilder.AddColumn<string>(
                name: "ClosureVersion",
                table: "StockEntryLines",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true);

            // The column is nullable, so a line never touched after closure keeps null here
            // alongside a false flag.
            migrationBuilder.AddColumn<DateTime>(
                name: "ModifiedAfterClosureAt",
                table: "StockEntryLines",
                type: "timestamp with time zone",
                nullable: true);

            // Index ciblé : liste "modifié sans ajustement" du contrôleur.
            migrationBuilder.CreateIndex(
                name: "IX_StockEntryLines_IsModifiedAfterClosure",
                table: "StockEntryLines",
                column: "IsModifiedAfterClosure",
                filter: "\"IsModifiedAfterClosure\" = true");

            // Blocage vente (30/11/2026) : entrée non proclamée. Couvre les requêtes
            // d'alimentation (catalogue, lots débloqués, état du stock).
            migrationBuilder.CreateIndex(
                name: "IX_StockEntryLines_ProductId_FinalizedAt",
                table: "StockEntryLines",
                columns: new[] { "ProductId", "FinalizedAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes are dropped before columns because PostgreSQL removes the filtered index
            // along with IsModifiedAfterClosure, and this explicit drop would then fail.
            migrationBuilder.DropIndex(
                name: "IX_StockEntryLines_IsModifiedAfterClosure",
                table: "StockEntryLines");

            // Only the index goes; ProductId and FinalizedAt are not dropped by this migration.
            migrationBuilder.DropIndex(
                name: "IX_StockEntryLines_ProductId_FinalizedAt",
                table: "StockEntryLines");

            // Dropping these columns discards their data, so re-running Up resets every row to
            // false and null.
            migrationBuilder.DropColumn(
                name: "IsModifiedAfterClosure",
                table: "StockEntryLines");

            migrationBuilder.DropColumn(
                name: "ClosureVersion",
                table: "StockEntryLines");

            migrationBuilder.DropColumn(
                name: "ModifiedAfterClosureAt",
                table: "StockEntryLines");
        }
    }
}
