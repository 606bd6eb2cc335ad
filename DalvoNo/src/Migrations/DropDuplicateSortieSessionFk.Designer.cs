using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260710154423_DropDuplicateSortieSessionFk")]
    public partial class DropDuplicateSortieSessionFk : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Sorties_SessionSet_SessionSetId",
                table: "Sorties");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddForeignKey(
                name: "FK_Sorties_SessionSet_SessionSetId",
                table: "Sorties",
                column: "SessionSetId",
                principalTable: "SessionSet",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
