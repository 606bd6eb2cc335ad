using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Migration EF Core — ajout du champ <c>SaisieManuelle</c>.
    ///
    /// Colonne non-nullable avec valeur par défaut false : les lignes existantes
    /// sont automatiquement marquées comme « lue du produit » (comportement
    /// historique). Pas de changement sur les lignes déjà saisies.
    /// </summary>
    public partial class AddSaisieManuelleToLigneSortie : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a false default, so existing rows are filled with false (read from
            // the product) and the column can be added to a populated table. The "boolean" type is
            // PostgreSQL's, matching Npgsql.
            migrationBuilder.AddColumn<bool>(
                name: "SaisieManuelle",
                table: "LignesSortie",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored manual-entry flag; re-applying Up resets
            // all lines to false.
            migrationBuilder.DropColumn(
                name: "SaisieManuelle",
                table: "LignesSortie");
        }
    }
}
