/*
 * Adds bonus-unit (UG) columns to the sales fact table and to two sales aggregate tables, then
 * queues existing sales with bonus entry lines for recomputation. Up adds the three FaitVentes
 * columns in one raw SQL ALTER TABLE and adds CaUg and QuantiteUg to each aggregate table through
 * AddColumn. The queue insert runs last, after every new column exists. Down drops the seven added
 * columns and leaves queued rows in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

#pragma warning disable CA1814 // Les tableaux multidimensionnels sont préférables aux tableaux imbriqués

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261120135439_VentesUgStatistiques")]
    public partial class VentesUgStatistiques : Migration
    {
        /// <summary>
        /// Colonnes de la qualité UG portées par la dimension de l'élément de facture
        /// (Quantité + UG, Prix + UG, CA + UG).
        /// </summary>
        public const string ColonnesFait = @"
ALTER TABLE ""FaitVentes""
    ADD COLUMN ""LigneEntreeId"" integer NOT NULL DEFAULT 0,
    ADD COLUMN ""MontantUg"" numeric(18,2) NOT NULL DEFAULT 0.0,
    ADD COLUMN ""QuantiteUg"" numeric(18,4) NOT NULL DEFAULT 0.0;";

        /// <summary>
        /// Enfile dans la file standard de recalcul incrémental les ventes à
        /// articles détaillés DÉJÀ existantes portant une gratuité M+N / Gratuité :
        /// un simple recalcul suffit à les requalifier en Quantité + UG, sans
        /// toucher aux documents (seule leur projection est reconstruite).
        /// </summary>
        public const string Enfiler = @"
INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
SELECT DISTINCT s.""Id""
  FROM ""LigneSorties"" ls
  JOIN ""LigneEntrees"" le ON le.""Id"" = ls.""LigneEntreesId""
  JOIN ""Sorties"" s ON s.""Id"" = ls.""SortieId""
 WHERE le.""TypeBonus"" IN (1, 2)
   AND le.""ValeurBonus"" > 0
   AND s.""Discriminator"" IN ('SortieVenteLibreSet', 'SortieVenteChifaSet', 'Preparation');";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three columns are NOT NULL with DEFAULT 0, so existing fact rows are filled with
            // 0 and the constraint holds at once.
            migrationBuilder.Sql(ColonnesFait);

            // Amount columns use scale 2 and quantity columns use scale 4, matching MontantUg and
            // QuantiteUg on FaitVentes.
            migrationBuilder.AddColumn<decimal>(
                name: "CaUg",
                table: "AggVentesFournisseur",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "QuantiteUg",
                table: "AggVentesFournisseur",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "CaUg",
                table: "AggVentesAnalyse",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "QuantiteUg",
                table: "AggVentesAnalyse",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Selects sales with at least one line whose entry line has TypeBonus 1 or 2 and a
            // positive ValeurBonus, limited to the three listed discriminators. DISTINCT queues
            // each sale once, so a sale with three such lines adds a single queue row. A sale
            // whose entry lines have ValeurBonus 0 is not queued.
            migrationBuilder.Sql(Enfiler);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only columns are dropped here; rows that Up inserted into AnalyticsRecomputeQueue
            // stay.
            migrationBuilder.DropColumn(
                name: "LigneEntreeId",
                table: "FaitVentes");

            migrationBuilder.DropColumn(
                name: "MontantUg",
                table: "FaitVentes");

            migrationBuilder.DropColumn(
                name: "QuantiteUg",
                table: "FaitVentes");

            migrationBuilder.DropColumn(
                name: "CaUg",
                table: "AggVentesFournisseur");

            migrationBuilder.DropColumn(
                name: "QuantiteUg",
                table: "AggVentesFournisseur");

            migrationBuilder.DropColumn(
                name: "CaUg",
                table: "AggVentesAnalyse");

            migrationBuilder.DropColumn(
                name: "QuantiteUg",
                table: "AggVentesAnalyse");
        }
    }
}
