/*
 * An Entity Framework Core migration that adds a required integer column, TaillePageJournaux, to
 * the Parametres table in Up and removes it in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260813150509_AddTaillePageJournauxToParametre")]
    public partial class AddTaillePageJournauxToParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows that already exist get the default value of 0
            // when it is added.
            migrationBuilder.AddColumn<int>(
                name: "TaillePageJournaux",
                table: "Parametres",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it, so running Up again starts
            // every row back at 0.
            migrationBuilder.DropColumn(
                name: "TaillePageJournaux",
                table: "Parametres");
        }
    }
}
