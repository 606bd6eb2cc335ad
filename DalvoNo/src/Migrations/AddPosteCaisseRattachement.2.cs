/*
 * Adds a nullable integer column code_magasin to table_auxi when the migration is applied, and
 * drops it when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AddPosteCaisseRattachement : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // Nullable, so existing rows simply hold null and no default value is needed.
            migrationBuilder.AddColumn<int>(
                name: "code_magasin",
                table: "table_auxi",
                type: "integer",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

            // Any values stored in the column since Up ran are lost.
            migrationBuilder.DropColumn(
                name: "code_magasin",
                table: "table_auxi");
        }
    }
}
