#nullable disable

namespace DalvoNo.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class EcheancierReglementaire : Migration
{
    /// <summary>
    /// This class has no [Migration] id, so EF never applies it, and its body is missing from
    /// the sources: what it added is part of the schema that InitialPostgres.Up creates.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverting drops the table outright, so every stored due date is lost.
        migrationBuilder.DropTable(name: "EcheancesReglementaires");
    }
}
