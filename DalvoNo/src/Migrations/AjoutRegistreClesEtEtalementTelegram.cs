/*
 * Entity Framework Core migration for a PostgreSQL schema. Up adds a nullable timestamp column to
 * the outbox table, then creates a table keyed by a string of up to 120 characters, with a
 * creation time that the database fills by default, plus an index on that time. Down reverses
 * these steps in the opposite order.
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
    [Migration("20260905121555_AjoutRegistreClesEtEtalementTelegram")]
    public partial class AjoutRegistreClesEtEtalementTelegram : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so the column can be added to a table that already has rows without
            // supplying a value for them.
            migrationBuilder.AddColumn<DateTime>(
                name: "NePasEnvoyerAvant",
                table: "NotificationTelegramOutbox",
                type: "timestamp without time zone",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "NotificationTelegramCles",
                columns: table => new
                {
                    Cle = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    CreeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false, defaultValueSql: "now()")
                },
                constraints: table =>
                {
                    // The key string itself is the primary key, so inserting the same key twice
                    // fails with a uniqueness violation.
                    table.PrimaryKey("PK_NotificationTelegramCles", x => x.Cle);
                });

            // Lets queries that filter or sort by creation time use the index instead of scanning
            // the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationTelegramCles_CreeLe",
                table: "NotificationTelegramCles",
                column: "CreeLe");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored key, and applying Up again starts it empty.
            migrationBuilder.DropTable(
                name: "NotificationTelegramCles");

            // Any values stored in this column are lost when it is dropped.
            migrationBuilder.DropColumn(
                name: "NePasEnvoyerAvant",
                table: "NotificationTelegramOutbox");
        }
    }
}
