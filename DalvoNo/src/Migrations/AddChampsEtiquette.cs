/*
 * Adds two required numeric columns, prixachat and tva, to the medicament table, and removes them
 * again when the migration is reverted. Entity Framework Core runs Up when migrating forward and
 * Down when rolling back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261120201633_AddChampsEtiquette")]
    public partial class AddChampsEtiquette : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0 for this column; without a default, PostgreSQL would reject
            // adding a NOT NULL column to a table that already has rows.
            migrationBuilder.AddColumn<decimal>(
                name: "prixachat",
                table: "medicament",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "tva",
                table: "medicament",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any values stored in these columns are lost; running Up again brings them back as 0.
            migrationBuilder.DropColumn(
                name: "prixachat",
                table: "medicament");

            migrationBuilder.DropColumn(
                name: "tva",
                table: "medicament");
        }
    }
}
