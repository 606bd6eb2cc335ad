/*
 * EF Core migration whose Up creates the SuivisChroniques table with a database-generated integer
 * key and a composite index on NumAssure and RangAd, and whose Down drops that table again.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class SuiviChroniques : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IdentityByDefaultColumn lets PostgreSQL generate Id while still accepting explicit
            // values, and each maxLength becomes a varchar limit that rejects longer strings.
            migrationBuilder.CreateTable(
                name: "SuivisChroniques",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    NumAssure = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                    RangAd = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    DateControle = table.Column<DateTime>(type: "timestamp", nullable: false),
                    NumeroCompte = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    Controleur = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    DateBulletin = table.Column<DateTime>(type: "timestamp", nullable: false),
                    ReferenceBulletin = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SuivisChroniques", x => x.Id);
                });

            // The index is not unique, so several rows may share one NumAssure and RangAd pair,
            // and with NumAssure first it also serves lookups on NumAssure alone.
            migrationBuilder.CreateIndex(
                name: "IX_SuivisChroniques_Patient",
                table: "SuivisChroniques",
                columns: new[] { "NumAssure", "RangAd" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and deletes every stored row.
            migrationBuilder.DropTable(
                name: "SuivisChroniques");
        }
    }
}
