/*
 * Adds two required bonus columns to the LigneSorties table on upgrade, filling existing rows with
 * defaults, and drops both columns again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260704175921_AddBonusToLigneSortie")]
    public partial class AddBonusToLigneSortie : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-null, existing rows receive "Ristourne". The varchar(20)
            // type limits any stored value to 20 characters.
            migrationBuilder.AddColumn<string>(
                name: "TypeBonus",
                table: "LigneSorties",
                type: "character varying(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "Ristourne");

            // numeric(18,4) allows 14 integer digits and 4 decimals, so a value such as 12.3456 is
            // stored exactly. Existing rows start at 0.
            migrationBuilder.AddColumn<decimal>(
                name: "ValeurBonus",
                table: "LigneSorties",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any bonus values already stored, so a rollback loses
            // that data.
            migrationBuilder.DropColumn(
                name: "TypeBonus",
                table: "LigneSorties");

            migrationBuilder.DropColumn(
                name: "ValeurBonus",
                table: "LigneSorties");
        }
    }
}
