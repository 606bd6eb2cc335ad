/*
 * Schema migration that adds a unique index on LigneEntrees.CodeBarre; Down drops it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260709192838_AddUniqueCodeBarreIndex")]
public partial class AddUniqueCodeBarreIndex : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The filter leaves empty codes out of the index, so many rows may have an empty CodeBarre
        // while each non-empty code must be unique; existing duplicate codes make index creation
        // fail.
        migrationBuilder.CreateIndex(
            name: "IX_LigneEntrees_CodeBarre",
            table: "LigneEntrees",
            column: "CodeBarre",
            unique: true,
            filter: "\"CodeBarre\" <> ''");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "IX_LigneEntrees_CodeBarre",
            table: "LigneEntrees");
    }
}
