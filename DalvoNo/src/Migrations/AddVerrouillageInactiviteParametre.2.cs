/*
 * Adds the boolean VerrouillageInactiviteActif and integer VerrouillageInactiviteMinutes columns
 * to Parametre on upgrade, and drops both on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AddVerrouillageInactiviteParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive false, because a non-nullable column cannot be added to a
            // populated table without a default.
            migrationBuilder.AddColumn<bool>(
                name: "VerrouillageInactiviteActif",
                table: "Parametre",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing rows get 0 minutes through the same default.
            migrationBuilder.AddColumn<int>(
                name: "VerrouillageInactiviteMinutes",
                table: "Parametre",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, so a later Up restores only the defaults.
            migrationBuilder.DropColumn(
                name: "VerrouillageInactiviteActif",
                table: "Parametre");

            migrationBuilder.DropColumn(
                name: "VerrouillageInactiviteMinutes",
                table: "Parametre");
        }
    }
}
