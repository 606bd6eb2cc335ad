/*
 * An EF Core migration for AppDbContext whose Up adds a nullable boolean IsControleMedical column
 * to the Sorties table and whose Down removes it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20260805142434_AddControleMedicalToInstance")]
public partial class AddControleMedicalToInstance : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // No default is given, so existing rows hold NULL here rather than false.
        migrationBuilder.AddColumn<bool>(
            name: "IsControleMedical",
            table: "Sorties",
            type: "boolean",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverting drops the column along with every value stored in it.
        migrationBuilder.DropColumn(
            name: "IsControleMedical",
            table: "Sorties");
    }
}
