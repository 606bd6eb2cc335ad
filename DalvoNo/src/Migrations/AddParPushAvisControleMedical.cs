/*
 * Entity Framework Core migration that adds a required boolean column ParPush to the
 * AlertesAvisControleMedical table in Up and removes it again in Down, so the two methods mirror
 * each other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261025203044_AddParPushAvisControleMedical")]
    public partial class AddParPushAvisControleMedical : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is not nullable, the default of false fills it for rows that
            // already exist.
            migrationBuilder.AddColumn<bool>(
                name: "ParPush",
                table: "AlertesAvisControleMedical",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so reapplying Up afterwards resets
            // every row to false.
            migrationBuilder.DropColumn(
                name: "ParPush",
                table: "AlertesAvisControleMedical");
        }
    }
}
