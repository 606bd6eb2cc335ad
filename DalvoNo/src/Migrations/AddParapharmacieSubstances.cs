/*
 * Rolls this Entity Framework Core migration back by dropping the ParapharmacieSubstances table
 * and then the Substances table, in that order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DalvoNo.Migrations;

/// <inheritdoc />
public partial class AddParapharmacieSubstances : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "ParapharmacieSubstances");

        migrationBuilder.DropTable(
            name: "Substances");
    }
}
