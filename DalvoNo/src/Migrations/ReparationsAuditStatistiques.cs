/*
 * EF Core migration that repairs existing PostgreSQL data with raw SQL and then adds a uniqueness
 * rule on sales facts. Up copies sale dates and missing employees onto linked cash operations,
 * then moves late-evening timestamps to the next local midnight. It removes duplicate sales fact
 * rows, creates the unique index, and queues purchase entries for recomputation. Down only drops
 * the index, so none of the data changes are reversed.
 */
namespace DalvoNo.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260908071653_ReparationsAuditStatistiques")]
    public partial class ReparationsAuditStatistiques : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Employee is only filled where the operation has none; user triggers are switched off for
        /// the update and switched back on afterwards.
        /// </summary>
        public const string ScriptOperationsCaisse = @"
ALTER TABLE ""OperationCaisseSet"" DISABLE TRIGGER USER;
UPDATE ""OperationCaisseSet"" o
   SET ""Date"" = s.""Date"",
       ""EmployeSetId"" = COALESCE(o.""EmployeSetId"", s.""EmployeSetId"")
  FROM ""Sorties"" s
 WHERE o.""SortieId"" = s.""Id""
   AND (o.""Date"" <> s.""Date"" OR (o.""EmployeSetId"" IS NULL AND s.""EmployeSetId"" IS NOT NULL));
ALTER TABLE ""OperationCaisseSet"" ENABLE TRIGGER USER;";

        /// <summary>
        /// In Africa/Algiers time, 22:30 plus 3 hours is 01:30 the next day, which truncates to
        /// that day's midnight; any time from 21:00 on moves forward this way. The ids of changed
        /// entries are kept in a scratch table so they can be queued for recompute after the
        /// update.
        /// </summary>
        public const string ScriptDatesMinuit = @"
ALTER TABLE ""LigneEntrees"" DISABLE TRIGGER USER;
UPDATE ""LigneEntrees""
   SET ""Expiration"" = (date_trunc('day', (""Expiration"" AT TIME ZONE 'Africa/Algiers') + interval '3 hours')) AT TIME ZONE 'Africa/Algiers'
 WHERE ""Expiration"" IS NOT NULL
   AND (""Expiration"" AT TIME ZONE 'Africa/Algiers')::time >= time '21:00';
ALTER TABLE ""LigneEntrees"" ENABLE TRIGGER USER;

DROP TABLE IF EXISTS ""_ReparationDateEntree"";
CREATE TABLE ""_ReparationDateEntree"" AS
SELECT ""Id"" FROM ""EntreeSet""
 WHERE (""DateEntree"" AT TIME ZONE 'Africa/Algiers')::time >= time '21:00';

ALTER TABLE ""EntreeSet"" DISABLE TRIGGER USER;
UPDATE ""EntreeSet"" e
   SET ""DateEntree"" = (date_trunc('day', (e.""DateEntree"" AT TIME ZONE 'Africa/Algiers') + interval '3 hours')) AT TIME ZONE 'Africa/Algiers'
  FROM ""_ReparationDateEntree"" r
 WHERE r.""Id"" = e.""Id"";
ALTER TABLE ""EntreeSet"" ENABLE TRIGGER USER;

INSERT INTO ""AchatsRecomputeQueue""(""EntreeId"")
SELECT ""Id"" FROM ""_ReparationDateEntree"";
DROP TABLE ""_ReparationDateEntree"";";

        /// <summary>
        /// Keeps the lowest Id per LigneSortieId; queuing runs before the delete, since afterwards
        /// the same predicate matches nothing.
        /// </summary>
        public const string ScriptDedoublonnage = @"
INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
SELECT DISTINCT f.""SortieId""
  FROM ""FaitVentes"" f
 WHERE EXISTS (SELECT 1 FROM ""FaitVentes"" g WHERE g.""LigneSortieId"" = f.""LigneSortieId"" AND g.""Id"" < f.""Id"");

DELETE FROM ""FaitVentes"" f
 WHERE EXISTS (SELECT 1 FROM ""FaitVentes"" g WHERE g.""LigneSortieId"" = f.""LigneSortieId"" AND g.""Id"" < f.""Id"");";

        public const string ScriptAchats = @"
INSERT INTO ""AchatsRecomputeQueue""(""EntreeId"")
SELECT ""Id"" FROM ""EntreeSet""
 WHERE ""EntreeType"" IN ('EntreeFournisseurSet', 'EntreeAvoirSet');";

        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(ScriptOperationsCaisse);
            migrationBuilder.Sql(ScriptDatesMinuit);
            migrationBuilder.Sql(ScriptDedoublonnage);
            // Must follow the deduplication, or creating the index fails on the duplicates.
            migrationBuilder.CreateIndex(
                name: "UX_FaitVentes_LigneSortieId",
                table: "FaitVentes",
                column: "LigneSortieId",
                unique: true);
            migrationBuilder.Sql(ScriptAchats);
        }
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "UX_FaitVentes_LigneSortieId",
                table: "FaitVentes");
        }
    }
}
