/*
 * Rolls back the BoutiqueEnLigneLocale migration for AppDbContext by dropping three tables when
 * Entity Framework Core reverts the database.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations;

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260927111747_BoutiqueEnLigneLocale")]
public partial class BoutiqueEnLigneLocale : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a table also deletes every row in it, so rolling back this migration loses all
        // data held in these three tables.
        migrationBuilder.DropTable(
            name: "BoutiqueOutbox");

        migrationBuilder.DropTable(
            name: "CommandesBoutiqueEntrantes");

        migrationBuilder.DropTable(
            name: "VitrineProduits");
    }
}
