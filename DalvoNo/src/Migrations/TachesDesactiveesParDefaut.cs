/*
 * Adds a non-nullable boolean column TachesActives to the ReglagesTaches table, and drops it again
 * on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Migration("20261015120509_TachesDesactiveesParDefaut")]
    public partial class TachesDesactiveesParDefaut : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the false default fills every existing row, so
            // rows already stored read false after migrating.
            migrationBuilder.AddColumn<bool>(
                name: "TachesActives",
                table: "ReglagesTaches",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column, so any values written to it are lost.
            migrationBuilder.DropColumn(
                name: "TachesActives",
                table: "ReglagesTaches");
        }
    }
}
