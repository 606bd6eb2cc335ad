/*
 * Backfills null IsControleMedical values in Sorties with false, then makes false the column
 * default; rolling back drops only the default.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20260805145257_BackfillControleMedical")]
public partial class BackfillControleMedical : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Setting a default does not touch rows that already exist, so existing nulls need this
        // explicit update.
        migrationBuilder.Sql(
            "UPDATE \"Sorties\" SET \"IsControleMedical\" = false WHERE \"IsControleMedical\" IS NULL;");
        migrationBuilder.Sql(
            "ALTER TABLE \"Sorties\" ALTER COLUMN \"IsControleMedical\" SET DEFAULT false;");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rows backfilled to false keep that value, since nulls can no longer be told apart from
        // them.
        migrationBuilder.Sql(
            "ALTER TABLE \"Sorties\" ALTER COLUMN \"IsControleMedical\" DROP DEFAULT;");
    }
}
