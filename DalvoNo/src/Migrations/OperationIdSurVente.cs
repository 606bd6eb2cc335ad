using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// OperationId sur 'Sorties' (une vente = une Sortie par ligne de produit,
    /// partageant le même identifiant d'opération pour le regroupement).
    /// Index UNIQUE PARTIEL sur ("OperationId") WHERE "OperationId" IS NOT NULL : les anciennes
    /// données (NULL) ne sont pas concernées.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261106062634_OperationIdSurVente")]
    public partial class OperationIdSurVente : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing rows keep NULL and the column is added without
            // rewriting them. Values longer than 64 characters are rejected.
            migrationBuilder.AddColumn<string>(
                name: "OperationId",
                table: "Sorties",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            // The unique index skips rows whose OperationId is NULL, so the existing rows, which
            // all get NULL, never collide. Any two non-null values must differ.
            migrationBuilder.CreateIndex(
                name: "IX_Sorties_OperationId",
                table: "Sorties",
                column: "OperationId",
                unique: true,
                filter: "\"OperationId\" IS NOT NULL");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before the column it covers.
            migrationBuilder.DropIndex(name: "IX_Sorties_OperationId", table: "Sorties");
            migrationBuilder.DropColumn(name: "OperationId", table: "Sorties");
        }
    }
}
