/*
 * Changes the ValeurBonus column of the LigneEntrees table from two to four decimal places while
 * keeping 18 total digits, and Down restores the two-decimal type.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260902231336_ValeurBonusEntreeQuatreDecimales")]
    public partial class ValeurBonusEntreeQuatreDecimales : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keeping precision 18 while raising scale to 4 leaves 14 integer digits instead of
            // 16, so existing values of 10^14 or more cannot fit the new type.
            migrationBuilder.AlterColumn<decimal>(
                name: "ValeurBonus",
                table: "LigneEntrees",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,2)",
                oldPrecision: 18,
                oldScale: 2);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Returning to scale 2 cuts stored values to two decimals, so a value such as 1.2345
            // no longer keeps its last two digits.
            migrationBuilder.AlterColumn<decimal>(
                name: "ValeurBonus",
                table: "LigneEntrees",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,4)",
                oldPrecision: 18,
                oldScale: 4);
        }
    }
}
