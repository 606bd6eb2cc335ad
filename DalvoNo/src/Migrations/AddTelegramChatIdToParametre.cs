/*
 * An Entity Framework Core migration that adds a nullable text column, TelegramChatIdPharmacien,
 * to the Parametres table in Up and removes it in Down, so the schema can move either way.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260703153658_AddTelegramChatIdToParametre")]
    public partial class AddTelegramChatIdToParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column can be added to a table that already has rows without
            // supplying a default value; those rows hold null.
            migrationBuilder.AddColumn<string>(
                name: "TelegramChatIdPharmacien",
                table: "Parametres",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every value stored in it, so rolling back and then
            // reapplying leaves the column empty.
            migrationBuilder.DropColumn(
                name: "TelegramChatIdPharmacien",
                table: "Parametres");
        }
    }
}
