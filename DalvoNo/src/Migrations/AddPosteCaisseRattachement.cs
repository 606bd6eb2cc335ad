/*
 * Gives each PCs row an optional link to another PCs row through a new PosteCaisseId column,
 * backed by an index and a self-referencing foreign key. Down undoes these steps in reverse order.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20260810080640_AddPosteCaisseRattachement")]
public partial class AddPosteCaisseRattachement : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows stay valid without a link and need no default value.
        migrationBuilder.AddColumn<int>(
            name: "PosteCaisseId",
            table: "PCs",
            type: "integer",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_PCs_PosteCaisseId",
            table: "PCs",
            column: "PosteCaisseId");

        // Restrict blocks deleting a PCs row while another row still points to it.
        migrationBuilder.AddForeignKey(
            name: "FK_PCs_PCs_PosteCaisseId",
            table: "PCs",
            column: "PosteCaisseId",
            principalTable: "PCs",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The foreign key goes first because it depends on the index and column dropped after it.
        migrationBuilder.DropForeignKey(
            name: "FK_PCs_PCs_PosteCaisseId",
            table: "PCs");

        migrationBuilder.DropIndex(
            name: "IX_PCs_PosteCaisseId",
            table: "PCs");

        migrationBuilder.DropColumn(
            name: "PosteCaisseId",
            table: "PCs");
    }
}
