/*
 * Repairs Chifa set sale lines whose MajLocal or MajInfTR exceeds their positive MontantPS by
 * dividing that amount by 100, then rebuilds the totals of each affected Sortie header. A scratch
 * table records the flagged lines and their Sortie ids first, so every later step works from the
 * same set. The affected headers are then queued for analytics recomputation, and the scratch
 * table is dropped.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260907184007_ReparerMajorationsChifaCentuplees")]
    public partial class ReparerMajorationsChifaCentuplees : Migration
    {
        /// <summary>
        /// Steps run in dependency order: lines, then SommeMajLocalLignes, then the maximum, then
        /// TotalGlobalPharmacien. For example, MontantPS 12.50 with MajLocal 250.00 becomes 2.50.
        /// With SommeMajSubLignes 1.00 and MontantPotentielType2 3.00, MontantMajorationFacture
        /// becomes 3.00. User triggers stay off during these rewrites and are turned back on before
        /// the queue insert.
        /// </summary>
        public const string Script = @"
DROP TABLE IF EXISTS ""_ReparationMajChifa"";

CREATE TABLE ""_ReparationMajChifa"" AS
SELECT ls.""Id""       AS ligne_id,
       ls.""SortieId"" AS sortie_id,
       ls.""MajLocal"" > ls.""MontantPS"" AS local_centuple,
       ls.""MajInfTR"" > ls.""MontantPS"" AS inftr_centuple
  FROM ""LigneSorties"" ls
 WHERE ls.""Discriminator"" = 'LigneSortieChifaSet'
   AND ls.""MontantPS"" > 0
   AND (ls.""MajLocal"" > ls.""MontantPS"" OR ls.""MajInfTR"" > ls.""MontantPS"");

ALTER TABLE ""LigneSorties"" DISABLE TRIGGER USER;
ALTER TABLE ""Sorties"" DISABLE TRIGGER USER;

UPDATE ""LigneSorties"" ls
   SET ""MajLocal"" = CASE WHEN r.local_centuple THEN ROUND(ls.""MajLocal"" / 100, 2) ELSE ls.""MajLocal"" END,
       ""MajInfTR"" = CASE WHEN r.inftr_centuple THEN ROUND(ls.""MajInfTR"" / 100, 2) ELSE ls.""MajInfTR"" END
  FROM ""_ReparationMajChifa"" r
 WHERE r.ligne_id = ls.""Id"";

-- Somme locale de l'en-tête = somme de SES lignes, corrigées ou non.
UPDATE ""Sorties"" s
   SET ""SommeMajLocalLignes"" = COALESCE((SELECT SUM(l.""MajLocal"")
                                            FROM ""LigneSorties"" l
                                           WHERE l.""SortieId"" = s.""Id""), 0)
 WHERE s.""Id"" IN (SELECT DISTINCT sortie_id FROM ""_ReparationMajChifa"");

-- Règle du maximum (SortieVenteChifaSetUpdater) : substitution, Type 2, local.
UPDATE ""Sorties"" s
   SET ""MontantMajorationFacture"" = GREATEST(ROUND(s.""SommeMajSubLignes"", 2),
                                             ROUND(s.""MontantPotentielType2"", 2),
                                             ROUND(s.""SommeMajLocalLignes"", 2))
 WHERE s.""Id"" IN (SELECT DISTINCT sortie_id FROM ""_ReparationMajChifa"");

-- Total dû à l'officine = part caisse + FAE + majoration retenue.
UPDATE ""Sorties"" s
   SET ""TotalGlobalPharmacien"" = s.""SommePartCaisseLignes"" + s.""MontantFAE"" + s.""MontantMajorationFacture""
 WHERE s.""Id"" IN (SELECT DISTINCT sortie_id FROM ""_ReparationMajChifa"");

ALTER TABLE ""Sorties"" ENABLE TRIGGER USER;
ALTER TABLE ""LigneSorties"" ENABLE TRIGGER USER;

INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
SELECT DISTINCT sortie_id FROM ""_ReparationMajChifa"";

DROP TABLE ""_ReparationMajChifa"";";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The whole script goes out as one SQL batch, and statements such as DISABLE TRIGGER
            // USER and GREATEST tie it to PostgreSQL.
            migrationBuilder.Sql(Script);
        }

        /// <summary>
        /// Down is empty, so rolling back this migration keeps the divided amounts.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
