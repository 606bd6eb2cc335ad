/*
 * Entity Framework Core migration whose Up adds a non-nullable boolean AfficherBoutonTpe column to
 * Parametres and whose Down removes it, undoing Up exactly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260818192140_AddAfficherBoutonTpeToParametre")]
    public partial class AddAfficherBoutonTpeToParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Since the column is non-nullable, defaultValue true fills existing rows with true,
            // letting the column be added to a populated table.
            migrationBuilder.AddColumn<bool>(
                name: "AfficherBoutonTpe",
                table: "Parametres",
                type: "boolean",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards stored values; reapplying Up resets every row to true.
            migrationBuilder.DropColumn(
                name: "AfficherBoutonTpe",
                table: "Parametres");
        }
    }
}
