/*
 * An Entity Framework Core migration that removes the foreign key tying
 * OperationCaisseSet.SortieId to Sorties; its rollback recreates the same constraint.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Migration("20260710152243_DropDuplicateOperationCaisseSortieFk")]
    public partial class DropDuplicateOperationCaisseSortieFk : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the constraint goes; the SortieId column and its values stay, so rows may
            // afterwards hold ids missing from Sorties.
            migrationBuilder.DropForeignKey(
                name: "FK_OperationCaisseSet_Sorties_SortieId",
                table: "OperationCaisseSet");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Recreates the key under its old name with no onDelete argument, so the builder's
            // default referential action applies; it fails if any SortieId lacks a matching
            // Sorties.Id.
            migrationBuilder.AddForeignKey(
                name: "FK_OperationCaisseSet_Sorties_SortieId",
                table: "OperationCaisseSet",
                column: "SortieId",
                principalTable: "Sorties",
                principalColumn: "Id");
        }
    }
}
