/*
 * Entity Framework Core migration that adds a required boolean SaisieManuelle column to
 * LigneSorties in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260801132800_AddSaisieManuelleToLigneSortie")]
    public partial class AddSaisieManuelleToLigneSortie : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of false fills it for every row that
            // already exists.
            migrationBuilder.AddColumn<bool>(
                name: "SaisieManuelle",
                table: "LigneSorties",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so reapplying Up resets every row to
            // false.
            migrationBuilder.DropColumn(
                name: "SaisieManuelle",
                table: "LigneSorties");
        }
    }
}
