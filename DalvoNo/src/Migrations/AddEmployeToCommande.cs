/*
 * Entity Framework Core migration: Up adds a nullable integer column to Commandes, indexes it,
 * then ties it by foreign key to Clients; Down undoes those three steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations;

/// <summary>
/// Ajoute Commandes.EmployeSetId (FK → Clients.Id). Contrainte SET NULL pour ne jamais
/// bloquer la suppression d'une fiche collaborateur.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260819233406_AddEmployeToCommande")]
public partial class AddEmployeToCommande : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing orders start with NULL here and the SET NULL rule below has a
        // value it can write when the referenced client row is deleted.
        migrationBuilder.AddColumn<int>(
            name: "EmployeSetId",
            table: "Commandes",
            type: "integer",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_Commandes_EmployeSetId",
            table: "Commandes",
            column: "EmployeSetId");

        migrationBuilder.AddForeignKey(
            name: "FK_Commandes_Clients_EmployeSetId",
            table: "Commandes",
            column: "EmployeSetId",
            principalTable: "Clients",
            principalColumn: "Id",
            onDelete: ReferentialAction.SetNull);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Order matters: the constraint is removed before the index and column it depends on.
        migrationBuilder.DropForeignKey(
            name: "FK_Commandes_Clients_EmployeSetId",
            table: "Commandes");

        migrationBuilder.DropIndex(
            name: "IX_Commandes_EmployeSetId",
            table: "Commandes");

        migrationBuilder.DropColumn(
            name: "EmployeSetId",
            table: "Commandes");
    }
}
