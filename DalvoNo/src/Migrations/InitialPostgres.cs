/*
 * Rolls back an Entity Framework Core migration on PostgreSQL by dropping its tables one at a
 * time. EF Core calls Down when the database is moved to a point before this migration, and each
 * DropTable call becomes a DROP TABLE statement run in the order written. A plain DROP TABLE in
 * PostgreSQL fails while another table still holds a foreign key to it, so the sequence matters: a
 * table that refers to another must be dropped before the table it refers to. Rows stored in these
 * tables are lost, because nothing here copies data out first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable enable

namespace DalvoNo.Migrations
{
    public partial class InitialPostgres : Migration
    {
        /// <summary>
        /// Any table added to the schema needs a matching DropTable here, placed after every table
        /// that references it and before every table it references, or the rollback stops with a
        /// foreign-key dependency error.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Queue, aggregate and fact tables head the list, so tables that others may point at
            // come later and are not blocked when their turn arrives.
            migrationBuilder.DropTable(
                name: "AchatsRecomputeQueue");

            migrationBuilder.DropTable(
                name: "AggAchatsJour");

            migrationBuilder.DropTable(
                name: "AggPerfEmploye");

            migrationBuilder.DropTable(
                name: "AggVentesJour");

            migrationBuilder.DropTable(
                name: "AnalyticsRecomputeQueue");

            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "CategorieAttributs");

            migrationBuilder.DropTable(
                name: "ClientTraitementSets");

            migrationBuilder.DropTable(
                name: "CommandesClients");

            migrationBuilder.DropTable(
                name: "Conges");

            migrationBuilder.DropTable(
                name: "DCIInteractions");

            migrationBuilder.DropTable(
                name: "DCIStats");

            migrationBuilder.DropTable(
                name: "DimDate");

            migrationBuilder.DropTable(
                name: "DimFournisseur");

            migrationBuilder.DropTable(
                name: "DimParametreFiscal");

            migrationBuilder.DropTable(
                name: "DimProduit");

            migrationBuilder.DropTable(
                name: "EmployeePermissions");

            migrationBuilder.DropTable(
                name: "FacturesVentes");

            migrationBuilder.DropTable(
                name: "FaitAchats");

            migrationBuilder.DropTable(
                name: "FaitVentes");

            migrationBuilder.DropTable(
                name: "FichesPaie");

            migrationBuilder.DropTable(
                name: "IngredientPreparations");

            migrationBuilder.DropTable(
                name: "JoursTravail");

            migrationBuilder.DropTable(
                name: "LigneAvoirSet");

            migrationBuilder.DropTable(
                name: "LigneInventaireSets");

            migrationBuilder.DropTable(
                name: "LignesCommande");

            migrationBuilder.DropTable(
                name: "LignesPreparationVente");

            migrationBuilder.DropTable(
                name: "LignesServicesPreparation");

            migrationBuilder.DropTable(
                name: "LignesServicesVenteLibre");

            migrationBuilder.DropTable(
                name: "LignesTransfertsInterdepots");

            migrationBuilder.DropTable(
                name: "Medicaments");

            // The schema argument is needed because these two tables live in the system schema;
            // without it the statement would look in the default schema and fail to find them.
            migrationBuilder.DropTable(
                name: "Messaging_Config",
                schema: "system");

            migrationBuilder.DropTable(
                name: "Messaging_Queue",
                schema: "system");

            migrationBuilder.DropTable(
                name: "Officines");

            migrationBuilder.DropTable(
                name: "OperationCaisseSet");

            migrationBuilder.DropTable(
                name: "PaiementFournisseurSets");

            migrationBuilder.DropTable(
                name: "Parametres");

            migrationBuilder.DropTable(
                name: "ParapharmacieAttributValeurs");

            migrationBuilder.DropTable(
                name: "ParapharmacieCategorieAttributSet");

            migrationBuilder.DropTable(
                name: "ProduitImages");

            migrationBuilder.DropTable(
                name: "ProduitsManquantsSets");

            migrationBuilder.DropTable(
                name: "ProduitStats");

            migrationBuilder.DropTable(
                name: "PsychotropeCodes");

            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "SecurityPermissions");

            migrationBuilder.DropTable(
                name: "StatsRecomputeQueue");

            migrationBuilder.DropTable(
                name: "Stock");

            migrationBuilder.DropTable(
                name: "StockTransactions");

            migrationBuilder.DropTable(
                name: "SyncMetadata");

            // Commandes comes after LignesCommande and CommandesClients; moving it earlier would
            // fail if either of those still held a foreign key to it.
            migrationBuilder.DropTable(
                name: "Commandes");

            migrationBuilder.DropTable(
                name: "ServicesPharmacie");

            migrationBuilder.DropTable(
                name: "TransfertsInterdepots");

            migrationBuilder.DropTable(
                name: "DCIs");

            migrationBuilder.DropTable(
                name: "NomMarques");

            migrationBuilder.DropTable(
                name: "Comptes");

            migrationBuilder.DropTable(
                name: "AttributDefinitions");

            migrationBuilder.DropTable(
                name: "CategorieAttributSet");

            migrationBuilder.DropTable(
                name: "Parapharmacies");

            migrationBuilder.DropTable(
                name: "PermissionCatalog");

            migrationBuilder.DropTable(
                name: "LigneSorties");

            // Categories and Categories_Sync are separate tables, so each needs its own drop.
            migrationBuilder.DropTable(
                name: "Categories");

            migrationBuilder.DropTable(
                name: "Categories_Sync");

            migrationBuilder.DropTable(
                name: "Fabricants");

            migrationBuilder.DropTable(
                name: "Formes");

            // LigneEntrees is dropped before EntreeSet, and LigneSorties before Sorties, keeping
            // line tables ahead of the tables whose names they extend.
            migrationBuilder.DropTable(
                name: "LigneEntrees");

            migrationBuilder.DropTable(
                name: "Sorties");

            migrationBuilder.DropTable(
                name: "Attributs");

            migrationBuilder.DropTable(
                name: "Depots");

            migrationBuilder.DropTable(
                name: "EntreeSet");

            // Produits comes after Stock, ProduitImages, ProduitStats and the other product-named
            // tables above, so none of them can still block it if they keep a key to it.
            migrationBuilder.DropTable(
                name: "Produits");

            migrationBuilder.DropTable(
                name: "Fournisseurs");

            migrationBuilder.DropTable(
                name: "InventaireSets");

            migrationBuilder.DropTable(
                name: "PharmaciePartenaireSet");

            // SessionSet, Clients and PCs are removed near the end, after the tables above that
            // could refer to them.
            migrationBuilder.DropTable(
                name: "SessionSet");

            migrationBuilder.DropTable(
                name: "Clients");

            migrationBuilder.DropTable(
                name: "PCs");

            migrationBuilder.DropTable(
                name: "Dairas");

            migrationBuilder.DropTable(
                name: "Roles");

            // Wilayas goes last, so by this point every other table in the list is already gone
            // and none can block its removal through a foreign key.
            migrationBuilder.DropTable(
                name: "Wilayas");
        }
    }
}
