/*
 * Moves supplier product aliases into the invoice-learning table and then removes the alias table.
 * Up copies each row that is not soft-deleted and has a non-empty designation as a 'produit'
 * learning with counter 1, then drops the source table. Down rebuilds only the table's columns,
 * key and two indexes; no rows are copied back.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Migration("20261106185602_SupprimerAliasProduits")]
    public partial class SupprimerAliasProduits : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Consolidation des alias fournisseur : la table historique est rejouee
            // dans ApprentissagesFacture (nature 'produit', cle = DesignationNormalisee,
            // valeur = ProduitId en texte). DO NOTHING sur conflit :
            // l'apprentissage en cours (s'il existe deja pour la meme paire) reste prioritaire.
            migrationBuilder.Sql(@"INSERT INTO ""ApprentissagesFacture""
    (""Nature"", ""FournisseurId"", ""Cle"", ""Valeur"", ""Compteur"", ""PremiereFois"", ""DerniereFois"")
SELECT 'produit', ""FournisseurId"", ""DesignationNormalisee"", ""ProduitId""::text, 1, ""ValideLeUtc"", ""ValideLeUtc""
FROM ""AliasProduitsFournisseurs""
WHERE NOT ""IsDeleted"" AND ""DesignationNormalisee"" <> ''
ON CONFLICT (""Nature"", ""FournisseurId"", ""Cle"", ""Valeur"") DO NOTHING;");

            // The drop must follow the INSERT; run first, it would remove the rows before they are
            // copied.
            migrationBuilder.DropTable(
                name: "AliasProduitsFournisseurs");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Up does not carry Confirme, ValideParId or the audit columns into the learning
            // table, so these columns come back empty of history.
            migrationBuilder.CreateTable(
                name: "AliasProduitsFournisseurs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FournisseurId = table.Column<Guid>(type: "uuid", nullable: false),
                    DesignationNormalisee = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ProduitId = table.Column<Guid>(type: "uuid", nullable: false),
                    Confirme = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    ValideLeUtc = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ValideParId = table.Column<Guid>(type: "uuid", nullable: false),
                    TimeStamp = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    UpdatedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Version = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AliasProduitsFournisseurs", x => x.Id);
                });

            // This index is not unique, so several rows may share a supplier and designation. With
            // the same ProduitId, such rows yield one learning row through ON CONFLICT DO NOTHING.
            // The trailing tilde comes from shortening the name to fit PostgreSQL's 63-character
            // identifier limit.
            migrationBuilder.CreateIndex(
                name: "IX_AliasProduitsFournisseurs_FournisseurId_DesignationNormalis~",
                table: "AliasProduitsFournisseurs",
                columns: new[] { "FournisseurId", "DesignationNormalisee" });

            // A plain index on ProduitId for looking up every alias that points to one product.
            migrationBuilder.CreateIndex(
                name: "IX_AliasProduitsFournisseurs_ProduitId",
                table: "AliasProduitsFournisseurs",
                column: "ProduitId");
        }
    }
}
