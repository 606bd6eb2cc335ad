/*
 * Creates, on Up, a table of alert rows (an integer key, a laboratory code, three boolean flags, a
 * priority and a timestamp) for AppDbContext, and Down drops it again; the migration identifier
 * sets its place among the other migrations.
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
    [Migration("20261115092254_AddAlerteFacturesNonImportees")]
    public partial class AddAlerteFacturesNonImportees : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is non-nullable, so each insert must give all seven values; DateHeure
            // is stored without any time-zone offset.
            migrationBuilder.CreateTable(
                name: "AlertesFacturesNonImportees",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    CodeLaboratoire = table.Column<int>(type: "integer", nullable: false),
                    ModeVerificationPerdu = table.Column<bool>(type: "boolean", nullable: false),
                    InclureCreditNote = table.Column<bool>(type: "boolean", nullable: false),
                    DernierControle = table.Column<bool>(type: "boolean", nullable: false),
                    Priorite = table.Column<int>(type: "integer", nullable: false),
                    DateHeure = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone, so two alerts cannot share an Id.
                    table.PrimaryKey("PK_AlertesFacturesNonImportees", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every stored alert, so a rollback keeps no data.
            migrationBuilder.DropTable(
                name: "AlertesFacturesNonImportees");
        }
    }
}
