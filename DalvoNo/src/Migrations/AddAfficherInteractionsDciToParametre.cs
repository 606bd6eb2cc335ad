/*
 * Entity Framework Core migration that adds a required boolean column to the Parametres table in
 * Up and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260815233049_AddAfficherInteractionsDciToParametre")]
    public partial class AddAfficherInteractionsDciToParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of true is what fills it for every row
            // already in the table.
            migrationBuilder.AddColumn<bool>(
                name: "AfficherInteractionsDci",
                table: "Parametres",
                type: "boolean",
                nullable: false,
                defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it. Running Up again resets every
            // row to true.
            migrationBuilder.DropColumn(
                name: "AfficherInteractionsDci",
                table: "Parametres");
        }
    }
}
