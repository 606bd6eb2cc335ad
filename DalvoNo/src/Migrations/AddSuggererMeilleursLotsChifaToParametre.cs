/*
 * Entity Framework Core migration that adds a required boolean column SuggererMeilleursLotsChifa
 * to the Parametres table in Up and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260816002122_AddSuggererMeilleursLotsChifaToParametre")]
    public partial class AddSuggererMeilleursLotsChifaToParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows already in Parametres are given false as the
            // column is added.
            migrationBuilder.AddColumn<bool>(
                name: "SuggererMeilleursLotsChifa",
                table: "Parametres",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses any stored values, and running Up again sets every row
            // back to false.
            migrationBuilder.DropColumn(
                name: "SuggererMeilleursLotsChifa",
                table: "Parametres");
        }
    }
}
