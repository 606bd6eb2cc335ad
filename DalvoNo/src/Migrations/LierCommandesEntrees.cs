/*
 * Entity Framework Core migration that creates the CommandeEntrees table, holding a Guid key, a
 * required integer CommandeId, a display timestamp and an optional EntreeId, plus an index on
 * EntreeId. Down reverses it by dropping the table.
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
    [Migration("20261019225219_LierCommandesEntrees")]
    public partial class LierCommandesEntrees : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "CommandeEntrees",
                columns: table => new
                {
                    uuid = table.Column<Guid>(type: "uuid", nullable: false),
                    CommandeId = table.Column<int>(type: "integer", nullable: false),
                    DateAffichage = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    EntreeId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the Guid column, so several rows may share the same CommandeId.
                    table.PrimaryKey("PK_CommandeEntrees", x => x.uuid);
                });

            // Indexes the nullable EntreeId column, so lookups of rows by entry avoid a full table
            // scan.
            migrationBuilder.CreateIndex(
                name: "IX_CommandeEntrees_EntreeId",
                table: "CommandeEntrees",
                column: "EntreeId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and all its rows.
            migrationBuilder.DropTable(
                name: "CommandeEntrees");
        }
    }
}
