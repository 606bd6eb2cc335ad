#nullable disable

namespace DalvoNo.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class EcheancierReglementaire : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverting drops the table outright, so every stored due date is lost.
        migrationBuilder.DropTable(name: "EcheancesReglementaires");
    }
}
