using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    // Mise à jour unique des données : les ventes des instances en attente (IsInstance et non réglées)
    // sont placées dans la file de recalcul des faits de vente.
    [DbContext(typeof(AppDbContext))]
    [Migration("20261101120000_InstancesEnAttenteHorsChiffreAffaires")]
    public partial class InstancesEnAttenteHorsChiffreAffaires : Migration
    {
        // Version Postgres — garde-fou 'Discriminator' d'abord, puis COALESCE (booléens
        // potentiellement NULL).
        public const string Script = @"
INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
SELECT DISTINCT f.""SortieId""
  FROM ""FaitVentes"" f
  JOIN ""Sorties"" s ON s.""Id"" = f.""SortieId""
 WHERE s.""Discriminator"" = 'SortieVenteChifaSet'
   AND COALESCE(s.""IsInstance"", false)
   AND NOT COALESCE(s.""IsInstanceReglee"", false);";

        /// <summary>
        /// Only queues sales; revenue figures change once the queue is processed.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DISTINCT queues each sale once per run, even when it has several FaitVentes rows;
            // sales with no fact row are not queued.
            migrationBuilder.Sql(Script);
        }

        /// <summary>
        /// Left empty: rolling back removes this migration's history entry, but rows already queued
        /// stay in AnalyticsRecomputeQueue.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Mise à jour unique des données : pas d'inverse.
        }
    }
}
