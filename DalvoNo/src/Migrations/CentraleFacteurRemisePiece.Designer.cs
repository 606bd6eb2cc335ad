using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;
#nullable disable

namespace DalvoNo.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261114084330_CentraleFacteurRemisePiece")]
public partial class CentraleFacteurRemisePiece : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<decimal>(
            name: "FacteurRemisePiece",
            table: "LignesCommande",
            type: "numeric(9,6)",
            precision: 9,
            scale: 6,
            nullable: false,
            defaultValue: 1.0m);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "FacteurRemisePiece",
            table: "LignesCommande");
    }
}
