/*
 * Links orders, receptions and stock entries in a PostgreSQL database through Entity Framework
 * Core. Up adds two nullable link columns, creates a table of received item lines, indexes every
 * foreign-key column and then attaches the two added columns to their principal tables. Down
 * undoes this in reverse dependency order: it drops the two added constraints, then the line
 * table, then the indexes and columns. Within each method the order matters, because a column must
 * exist before its index and constraint, and a constraint must go before the column it uses.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class LierCommandesEntrees : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing Receptions rows stay valid without an order; they hold null
            // until set.
            migrationBuilder.AddColumn<int>(
                name: "CommandeID",
                table: "Receptions",
                type: "integer",
                nullable: true);

            // Also nullable, so existing Entrees rows get a null ReceptionID instead of failing
            // the migration.
            migrationBuilder.AddColumn<int>(
                name: "ReceptionID",
                table: "Entrees",
                type: "integer",
                nullable: true);

            // Each row describes one received product: lot, expiry, quantity, purchase price,
            // discount, VAT rate and line amount. idLigneReception is an identity column that
            // PostgreSQL fills unless a value is given explicitly.
            migrationBuilder.CreateTable(
                name: "LignesReception",
                columns: table => new
                {
                    idLigneReception = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    receptionId = table.Column<int>(type: "integer", nullable: false),
                    produitId = table.Column<int>(type: "integer", nullable: false),
                    lotNumero = table.Column<string>(type: "text", nullable: true),
                    dateExpiration = table.Column<DateOnly>(type: "date", nullable: true),
                    quantiteRecue = table.Column<decimal>(type: "numeric", nullable: false),
                    prixAchat = table.Column<decimal>(type: "numeric", nullable: false),
                    remiseQuotite = table.Column<decimal>(type: "numeric", nullable: false),
                    tauxTvaAchat = table.Column<decimal>(type: "numeric", nullable: false),
                    montantLigne = table.Column<decimal>(type: "numeric", nullable: false),
                    EntreeID = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LignesReception", x => x.idLigneReception);
                    // Deleting an entry keeps its lines and sets their EntreeID to null.
                    table.ForeignKey(
                        name: "FK_LignesReception_Entrees_EntreeID",
                        column: x => x.EntreeID,
                        principalTable: "Entrees",
                        principalColumn: "EntreeID",
                        onDelete: ReferentialAction.SetNull);
                    // Restrict blocks deleting a product that any line still references.
                    table.ForeignKey(
                        name: "FK_LignesReception_Produits_produitId",
                        column: x => x.produitId,
                        principalTable: "Produits",
                        principalColumn: "idProduit",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade removes all lines of a reception when that reception is deleted.
                    table.ForeignKey(
                        name: "FK_LignesReception_Receptions_receptionId",
                        column: x => x.receptionId,
                        principalTable: "Receptions",
                        principalColumn: "idReception",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index foreign-key columns by itself, so each key gets an index
            // for joins and for the checks made when a parent row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Receptions_CommandeID",
                table: "Receptions",
                column: "CommandeID");

            migrationBuilder.CreateIndex(
                name: "IX_Entrees_ReceptionID",
                table: "Entrees",
                column: "ReceptionID");

            migrationBuilder.CreateIndex(
                name: "IX_LignesReception_EntreeID",
                table: "LignesReception",
                column: "EntreeID");

            migrationBuilder.CreateIndex(
                name: "IX_LignesReception_produitId",
                table: "LignesReception",
                column: "produitId");

            migrationBuilder.CreateIndex(
                name: "IX_LignesReception_receptionId",
                table: "LignesReception",
                column: "receptionId");

            // Added only after the column and index exist. Existing rows hold null, so the
            // constraint passes at once. Restrict stops deleting a reception that still has
            // entries.
            migrationBuilder.AddForeignKey(
                name: "FK_Entrees_Receptions_ReceptionID",
                table: "Entrees",
                column: "ReceptionID",
                principalTable: "Receptions",
                principalColumn: "idReception",
                onDelete: ReferentialAction.Restrict);

            // In the same way, an order cannot be deleted while a reception points to it.
            migrationBuilder.AddForeignKey(
                name: "FK_Receptions_Commandes_CommandeID",
                table: "Receptions",
                column: "CommandeID",
                principalTable: "Commandes",
                principalColumn: "idCommande",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Constraints go first so the indexes and columns they depend on can then be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_Entrees_Receptions_ReceptionID",
                table: "Entrees");

            migrationBuilder.DropForeignKey(
                name: "FK_Receptions_Commandes_CommandeID",
                table: "Receptions");

            // Dropping the table also removes its own keys and indexes, so its indexes need no
            // separate DropIndex call.
            migrationBuilder.DropTable(
                name: "LignesReception");

            migrationBuilder.DropIndex(
                name: "IX_Receptions_CommandeID",
                table: "Receptions");

            migrationBuilder.DropIndex(
                name: "IX_Entrees_ReceptionID",
                table: "Entrees");

            // Columns are dropped last, and any order or reception links stored in them are lost.
            migrationBuilder.DropColumn(
                name: "CommandeID",
                table: "Receptions");

            migrationBuilder.DropColumn(
                name: "ReceptionID",
                table: "Entrees");
        }
    }
}
