/*
 * Adds a required integer column DelaiMaxDateSoinsJours to the Parametres table of AppDbContext
 * and removes it again on rollback, with the migration id setting where it runs in sequence.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;
#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260729230339_AddDelaiMaxDateSoinsToParametre")]
    public partial class AddDelaiMaxDateSoinsToParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows get 30 from the default.
            migrationBuilder.AddColumn<int>(
                name: "DelaiMaxDateSoinsJours",
                table: "Parametres",
                type: "integer",
                nullable: false,
                defaultValue: 30);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards stored values; reapplying Up resets every row to 30.
            migrationBuilder.DropColumn(
                name: "DelaiMaxDateSoinsJours",
                table: "Parametres");
        }
    }
}
