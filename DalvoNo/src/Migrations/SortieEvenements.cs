/*
 * Undoes the migration by removing the six triggers on Sorties and LigneSorties, then the
 * SortieEvenements table they write into.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Image temporelle des ventes : les triggers alimentent SortieEvenements à chaque
    /// INSERT/UPDATE/DELETE sur Sorties / LigneSorties.
    /// </summary>
    public partial class SortieEvenements : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS lets rollback proceed when a trigger is already gone; false keeps this
            // script inside the migration transaction.
            migrationBuilder.Sql(@"
DROP TRIGGER IF EXISTS trg_sorties_zevenements_ins ON ""Sorties"";
DROP TRIGGER IF EXISTS trg_sorties_zevenements_upd ON ""Sorties"";
DROP TRIGGER IF EXISTS trg_sorties_zevenements_del ON ""Sorties"";
DROP TRIGGER IF EXISTS trg_lignesorties_zevenements_ins ON ""LigneSorties"";
DROP TRIGGER IF EXISTS trg_lignesorties_zevenements_upd ON ""LigneSorties"";
DROP TRIGGER IF EXISTS trg_lignesorties_zevenements_del ON ""LigneSorties"";", false);

            // Dropped after the triggers, so no trigger is left targeting a missing table.
            migrationBuilder.DropTable("SortieEvenements");
        }
    }
}
