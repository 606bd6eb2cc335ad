/*
 * Adds a nullable integer Bonus column to the LignesSortie table when the migration is applied,
 * and drops it again when the migration is rolled back.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AddBonusToLigneSortie : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in LignesSortie need no default value and
            // get null.
            migrationBuilder.AddColumn<int>(
                name: "Bonus",
                table: "LignesSortie",
                type: "integer",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Reverses Up, and any Bonus values stored since then are lost when the column is
            // dropped.
            migrationBuilder.DropColumn(
                name: "Bonus",
                table: "LignesSortie");
        }
    }
}
