/*
 * An Entity Framework Core migration whose Up adds three non-nullable columns to the Parametres
 * table and whose Down drops the same three. The two methods must stay mirror images so that
 * rolling back restores the earlier schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260812202459_AddEtiquetteParamsToParametre")]
    public partial class AddEtiquetteParamsToParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each added column carries a default so rows already in Parametres get a value, here
            // false, rather than breaking the NOT NULL rule.
            migrationBuilder.AddColumn<bool>(
                name: "AlignerNomEtiquetteGauche",
                table: "Parametres",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "MasquerNomOfficineEtiquette",
                table: "Parametres",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing rows get 0 for ModeleEtiquette.
            migrationBuilder.AddColumn<int>(
                name: "ModeleEtiquette",
                table: "Parametres",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, and reapplying Up restores only the defaults.
            migrationBuilder.DropColumn(
                name: "AlignerNomEtiquetteGauche",
                table: "Parametres");

            migrationBuilder.DropColumn(
                name: "MasquerNomOfficineEtiquette",
                table: "Parametres");

            migrationBuilder.DropColumn(
                name: "ModeleEtiquette",
                table: "Parametres");
        }
    }
}
