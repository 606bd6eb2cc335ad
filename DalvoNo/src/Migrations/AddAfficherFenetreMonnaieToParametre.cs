/*
 * Adds a required boolean column AfficherFenetreMonnaie to the Parametres table when applied, and
 * removes it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260731193832_AddAfficherFenetreMonnaieToParametre")]
    public partial class AddAfficherFenetreMonnaieToParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get true because the column is non-nullable and needs a value for
            // every row already in the table.
            migrationBuilder.AddColumn<bool>(
                name: "AfficherFenetreMonnaie",
                table: "Parametres",
                type: "boolean",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards the stored values, so re-applying Up resets every row to true.
            migrationBuilder.DropColumn(
                name: "AfficherFenetreMonnaie",
                table: "Parametres");
        }
    }
}
