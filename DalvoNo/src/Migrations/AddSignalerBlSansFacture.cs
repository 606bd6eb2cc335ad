/*
 * Entity Framework Core migration that adds a required boolean column SignalerBlSansFacture to the
 * Parametres table on upgrade and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261113081123_AddSignalerBlSansFacture")]
    public partial class AddSignalerBlSansFacture : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default lets the non-nullable column be added to a table that already has
            // rows, since each existing row receives false.
            migrationBuilder.AddColumn<bool>(
                name: "SignalerBlSansFacture",
                table: "Parametres",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so rolling back and reapplying
            // leaves every row at false.
            migrationBuilder.DropColumn(
                name: "SignalerBlSansFacture",
                table: "Parametres");
        }
    }
}
