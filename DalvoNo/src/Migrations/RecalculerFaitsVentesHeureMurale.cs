/*
 * An EF Core migration whose Up runs one SQL insert that queues the Id of each Sorties row with
 * one of three Discriminator values into AnalyticsRecomputeQueue.
 */
using DalvoNo.Models;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260907190513_RecalculerFaitsVentesHeureMurale")]
    public partial class RecalculerFaitsVentesHeureMurale : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// The double-quoted identifiers keep the mixed-case table and column names exact. Rows
        /// with other Discriminator values are skipped, and an empty Sorties table inserts nothing.
        /// </summary>
        public const string Script = """

            INSERT INTO "AnalyticsRecomputeQueue"("SortieId")
            SELECT s."Id"
              FROM "Sorties" s
             WHERE s."Discriminator" IN ('SortieVenteLibreSet', 'SortieVenteChifaSet', 'Preparation');
            """;

        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(Script);
        }

        /// <summary>
        /// Down is empty, so rolling back leaves the queued rows in place.
        /// </summary>
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
        }
    }
}
