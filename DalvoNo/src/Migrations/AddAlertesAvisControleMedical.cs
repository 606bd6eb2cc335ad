/*
 * Schema migration for AppDbContext that adds one table of two boolean detection flags and a
 * timestamp, keyed by an integer Id; Up creates it and Down drops it, so a rollback deletes every
 * stored row.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261025195213_AddAlertesAvisControleMedical")]
    public partial class AddAlertesAvisControleMedical : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All four columns are non-nullable, so each inserted row must supply every value.
            migrationBuilder.CreateTable(
                name: "AlertesAvisControleMedical",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    AvisFinDeTraitementDetecte = table.Column<bool>(type: "boolean", nullable: false),
                    AvisAccordRenouvellementDetecte = table.Column<bool>(type: "boolean", nullable: false),
                    DateDerniereDetectionUtc = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key covers only Id, so a second row with the same Id is
                    // rejected.
                    table.PrimaryKey("PK_AlertesAvisControleMedical", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes only the table creation made in Up.
            migrationBuilder.DropTable(
                name: "AlertesAvisControleMedical");
        }
    }
}
