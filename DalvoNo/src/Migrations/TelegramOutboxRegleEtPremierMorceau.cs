/*
 * Adds two nullable columns to the NotificationTelegramOutbox table on upgrade and drops them on
 * rollback; the attributes bind it to AppDbContext so EF Core tooling orders and applies it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261019194848_TelegramOutboxRegleEtPremierMorceau")]
public partial class TelegramOutboxRegleEtPremierMorceau : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing outbox rows stay valid without a default value.
        migrationBuilder.AddColumn<int>(
            name: "PremierMorceauId",
            table: "NotificationTelegramOutbox",
            type: "integer",
            nullable: true);

        // The database rejects values longer than 64 characters.
        migrationBuilder.AddColumn<string>(
            name: "Regle",
            table: "NotificationTelegramOutbox",
            type: "character varying(64)",
            maxLength: 64,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards any data stored in these columns.
        migrationBuilder.DropColumn(
            name: "PremierMorceauId",
            table: "NotificationTelegramOutbox");

        migrationBuilder.DropColumn(
            name: "Regle",
            table: "NotificationTelegramOutbox");
    }
}
