/*
 * EF Core migration that adds a nullable integer column ReliquatDeSortieId to the Sorties table on
 * upgrade and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260813143617_AddReliquatDeSortieId")]
    public partial class AddReliquatDeSortieId : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing Sorties rows simply get NULL and need no
            // backfill.
            migrationBuilder.AddColumn<int>("ReliquatDeSortieId", "Sorties", "integer",
                nullable: true, defaultValue: null, defaultValueSql: null,
                computedColumnSql: null, stored: null);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values written to it since Up ran.
            migrationBuilder.DropColumn("ReliquatDeSortieId", "Sorties");
        }
    }
}
