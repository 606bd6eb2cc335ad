using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations;

/// <summary>
/// Centrale de dotations : ajoute le conditionnement (pack) d'origine a
/// LigneColisageProduit pour creer un refus precisement au bon motif.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261113222601_CentraleColisageProduits")]
public partial class CentraleColisageProduits : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable so existing shipment lines take NULL without a default value; code reading
        // PackCode must accept lines that have none.
        migrationBuilder.AddColumn<int>(
            name: "PackCode",
            table: "LigneColisageProduit",
            type: "integer",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every stored pack code; running Up again brings them back
        // only as NULL.
        migrationBuilder.DropColumn(
            name: "PackCode",
            table: "LigneColisageProduit");
    }
}
