/*
 * Queues each distinct SortieId whose FaitVentes rows have OrigineDocument 'Autre' into
 * AnalyticsRecomputeQueue when the migration is applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260907184019_RecalculerOrigineLotsHorsFournisseur")]
    public partial class RecalculerOrigineLotsHorsFournisseur : Migration
    {
        /// <summary>
        /// DISTINCT inserts each SortieId once, even when several fact rows share it.
        /// </summary>
        public const string Script = """

            INSERT INTO "AnalyticsRecomputeQueue"("SortieId")
            SELECT DISTINCT f."SortieId"
              FROM "FaitVentes" f
             WHERE f."OrigineDocument" = 'Autre';
            """;
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(Script);
        }

        /// <summary>
        /// Empty, so reverting leaves the queued rows in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
