/*
 * Runs one raw UPDATE ... FROM statement that copies a reimbursement rate from the ordonnance link
 * table onto billing instances with status code 3; it changes data only, with no schema step.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Rattrape les anciennes instances en attente qui avaient ete terminees sans detail de lignes.
    /// Les instances terminees sans ligne prennent le taux de remboursement de leur ordonnance.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260915220000_ReparerTauxLignesInstancesChifaReglees")]
    public partial class ReparerTauxLignesInstancesChifaReglees : Migration
    {
        /// <summary>
        /// The rate is the smallest TauxRemboursementPercu among link rows grouped by instance and
        /// ordonnance, matched to the instance by OrdonnanceId alone; link rates of 80 and 100 in
        /// one group give 80.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The NOT EXISTS check skips any ordonnance held by two or more status-3 instances, so
            // none of those instances is updated.
            migrationBuilder.Sql(
                """
                UPDATE "InstancesFacturationChifa" instance
                SET "TauxRemboursementPercu" = source."TauxLigne"
                FROM (
                    SELECT lien."InstanceFacturationChifaId",
                           lien."OrdonnanceId",
                           MIN(lien."TauxRemboursementPercu") AS "TauxLigne"
                    FROM "InstanceFacturationChifaOrdonnances" lien
                    GROUP BY lien."InstanceFacturationChifaId", lien."OrdonnanceId"
                ) source
                WHERE instance."OrdonnanceId" = source."OrdonnanceId"
                  AND instance."StatutFacturation" = 3
                  AND NOT EXISTS (
                      SELECT 1
                      FROM "InstancesFacturationChifa" autre
                      WHERE autre."Id" <> instance."Id"
                        AND autre."OrdonnanceId" = source."OrdonnanceId"
                        AND autre."StatutFacturation" = 3
                  );
                """);
        }

        /// <summary>
        /// The body is empty, so rolling back keeps the overwritten rates because the earlier
        /// values are not stored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
