using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260815120733_TotauxLigneDansFaitAchats")]
    // Totaux de ligne portés par FaitAchats : `Remise` devient `TotalRemise`
    // et `Net` devient `TotalNet`. Les tables de faits et d'agrégats sont
    // ensuite vidées pour être recalculées.
    public partial class TotauxLigneDansFaitAchats : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Garde : on ne renomme que les colonnes réellement présentes.
            RenommerSiPresente(migrationBuilder, "Remise", "TotalRemise");
            RenommerSiPresente(migrationBuilder, "Net", "TotalNet");
            // The purge runs after the renames, so the emptied tables are rebuilt under the new
            // column names.
            PurgerFaitsAchats(migrationBuilder);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            RenommerSiPresente(migrationBuilder, "TotalRemise", "Remise");
            RenommerSiPresente(migrationBuilder, "TotalNet", "Net");
            // Down also empties the tables, so the data is rebuilt under the restored names.
            PurgerFaitsAchats(migrationBuilder);
        }

        /// <summary>
        /// Each rename is a no-op when the old column is absent, so rerunning either direction or
        /// meeting an already-renamed table does not fail. The names are spliced into the SQL text,
        /// so only the constant names passed from Up and Down belong here.
        /// </summary>
        private static void RenommerSiPresente(
            MigrationBuilder migrationBuilder, string ancien, string nouveau) =>
            migrationBuilder.Sql($@"
DO $$
BEGIN
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_name = 'FaitAchats' AND column_name = '{ancien}')
    THEN
        ALTER TABLE ""FaitAchats"" RENAME COLUMN ""{ancien}"" TO ""{nouveau}"";
    END IF;
END $$;");

        /// <summary>
        /// Vide FaitAchats, l'agrégat AggAchatsJour et la file AchatsRecomputeQueue.
        /// </summary>
        private static void PurgerFaitsAchats(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"DELETE FROM ""AggAchatsJour"";");
            migrationBuilder.Sql(@"DELETE FROM ""FaitAchats"";");
            migrationBuilder.Sql(@"DELETE FROM ""AchatsRecomputeQueue"";");
        }
    }
}
