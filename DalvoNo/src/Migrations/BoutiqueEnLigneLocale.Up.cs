/*
 * Creates the local side of the online shop. VitrineProduits marks which products are published
 * and at what online price. CommandesBoutiqueEntrantes stores received orders, with their lines as
 * JSON and a local status. BoutiqueOutbox queues operations on those orders, each keyed by an
 * OperationId. The Produits table must already exist for the showcase's foreign key.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace DalvoNo.Migrations
{
    public partial class BoutiqueEnLigneLocale
    {
        /// <summary>
        /// Missing from the sources (only Down came): creates what Down drops, as the model
        /// describes it at this point of the chain. Generated with EF Core's migration code
        /// generator.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ProduitId is both the key and the foreign key, so a product has at most one showcase
            // row. PrixEnLigne and PublieLe may be null, while ModifieLe must always be given.
            migrationBuilder.CreateTable(
                name: "VitrineProduits",
                columns: table => new
                {
                    ProduitId = table.Column<Guid>(type: "uuid", nullable: false),
                    Publie = table.Column<bool>(type: "boolean", nullable: false),
                    PrixEnLigne = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    ModifieLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    PublieLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VitrineProduits", x => x.ProduitId);
                    // With Cascade, deleting a product deletes its showcase row.
                    table.ForeignKey(
                        name: "FK_VitrineProduits_Produits_ProduitId",
                        column: x => x.ProduitId,
                        principalTable: "Produits",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Id is a uuid with no generation, so the inserter supplies it. SortieVenteLibreSetId
            // is a nullable bigint with no foreign key declared. ModeRemise and StatutLocal are
            // integers, MontantIndicatif is non-null numeric(18,2), and the address fields are
            // optional with fixed maximum lengths.
            migrationBuilder.CreateTable(
                name: "CommandesBoutiqueEntrantes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Numero = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    NomClient = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Telephone = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    Wilaya = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Commune = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Adresse = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Note = table.Column<string>(type: "text", nullable: true),
                    ModeRemise = table.Column<int>(type: "integer", nullable: false),
                    MontantIndicatif = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    LignesJson = table.Column<string>(type: "text", nullable: true),
                    StatutLocal = table.Column<int>(type: "integer", nullable: false),
                    RecueLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifieLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SortieVenteLibreSetId = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommandesBoutiqueEntrantes", x => x.Id);
                });

            // A non-unique index on StatutLocal, for picking orders by their local status.
            migrationBuilder.CreateIndex(
                name: "IX_CommandesBoutiqueEntrantes_StatutLocal",
                table: "CommandesBoutiqueEntrantes",
                column: "StatutLocal");

            // CreeLe defaults to now() in the session's local time. OperationId, CommandeId,
            // TypeOperation and Tentatives have no default and must be supplied. Erreur holds at
            // most 500 characters.
            migrationBuilder.CreateTable(
                name: "BoutiqueOutbox",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    OperationId = table.Column<Guid>(type: "uuid", nullable: false),
                    CommandeId = table.Column<Guid>(type: "uuid", nullable: false),
                    TypeOperation = table.Column<int>(type: "integer", nullable: false),
                    PayloadJson = table.Column<string>(type: "text", nullable: true),
                    Tentatives = table.Column<int>(type: "integer", nullable: false),
                    CreeLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: false, defaultValueSql: "now()"),
                    TraiteLe = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Erreur = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BoutiqueOutbox", x => x.Id);
                });

            // Unique OperationId: inserting an operation whose id is already queued fails, so the
            // same operation cannot be stored twice.
            migrationBuilder.CreateIndex(
                name: "IX_BoutiqueOutbox_OperationId",
                table: "BoutiqueOutbox",
                column: "OperationId",
                unique: true);

            // TraiteLe is nullable and indexed. Its nulls are indexed as well, so IS NULL lookups
            // can use the index.
            migrationBuilder.CreateIndex(
                name: "IX_BoutiqueOutbox_TraiteLe",
                table: "BoutiqueOutbox",
                column: "TraiteLe");
        }
    }
}
