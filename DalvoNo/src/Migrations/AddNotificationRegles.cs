/*
 * Rolls the schema back by dropping the push outbox, rule target and rule tables, in that order.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AddNotificationRegles : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table discards its rows, so rolling back loses any queued push entries.
            migrationBuilder.DropTable("NotificationPushOutbox");

            migrationBuilder.DropTable("NotificationRegleCibles");

            migrationBuilder.DropTable("NotificationRegles");
        }
    }
}
