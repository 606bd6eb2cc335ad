/*
 * Adds a required integer column NbrUnitesParConditionnement to Parapharmacies on Up and drops it
 * on Down, so the two steps mirror each other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260815092146_AddNbrUnitesToParapharmacie")]
    public partial class AddNbrUnitesToParapharmacie : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Default 0 gives existing rows a value, which the non-nullable column needs.
            migrationBuilder.AddColumn<int>(
                name: "NbrUnitesParConditionnement",
                table: "Parapharmacies",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Stored values are lost; reapplying Up refills every row with 0.
            migrationBuilder.DropColumn(
                name: "NbrUnitesParConditionnement",
                table: "Parapharmacies");
        }
    }
}
