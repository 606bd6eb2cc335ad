/*
 * Adds a nullable two-decimal SalaireDeBase column to the shared Clients table and sets it to 0 on
 * rows whose Discriminator is 'EmployeSet'; Down removes the column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260704221853_AddSalaireDeBaseToEmploye")]
    public partial class AddSalaireDeBaseToEmploye : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<decimal>(
                name: "SalaireDeBase",
                table: "Clients",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: true);
            // Runs after AddColumn, so the column exists; rows with any other Discriminator keep
            // null.
            migrationBuilder.Sql("UPDATE \"Clients\" SET \"SalaireDeBase\" = 0 WHERE \"Discriminator\" = 'EmployeSet';");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored value.
            migrationBuilder.DropColumn(
                name: "SalaireDeBase",
                table: "Clients");
        }
    }
}
