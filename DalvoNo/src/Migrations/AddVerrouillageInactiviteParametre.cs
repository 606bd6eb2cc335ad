/*
 * Entity Framework Core migration that adds a non-null integer column
 * VerrouillageInactiviteMinutes to the Parametres table in Up and drops it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260811195309_AddVerrouillageInactiviteParametre")]
    public partial class AddVerrouillageInactiviteParametre : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default lets a non-nullable column be added to a table that already holds rows;
            // each existing Parametres row gets 0.
            migrationBuilder.AddColumn<int>(
                name: "VerrouillageInactiviteMinutes",
                table: "Parametres",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored value; running Up again resets all rows to
            // 0.
            migrationBuilder.DropColumn(
                name: "VerrouillageInactiviteMinutes",
                table: "Parametres");
        }
    }
}
