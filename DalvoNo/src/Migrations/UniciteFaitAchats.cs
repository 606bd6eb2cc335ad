/*
 * Migration that repairs credit-note lines with a negative net, removes duplicate purchase facts,
 * then enforces one fact per (EntreeId, LigneEntreeId). The credit-note fix recomputes each line's
 * amounts as the linked purchase line's unit values times the returned quantity. Each data script
 * queues the entries it touched in AchatsRecomputeQueue for recalculation. The unique index is
 * created last, after the duplicates are gone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260920172329_UniciteFaitAchats")]
public partial class UniciteFaitAchats : Migration
{
    // Lignes d'avoir au Net negatif : le Net est realigne sur le cout d'achat et les
    // autres colonnes sur cette base (_ReparationAvoirsBonusAberrant).
    public const string ScriptReparationAvoirs = @"
DROP TABLE IF EXISTS ""_ReparationAvoirsBonusAberrant"";

CREATE TABLE ""_ReparationAvoirsBonusAberrant"" AS
SELECT la.""Id""               AS ligne_avoir_id,
       la.""EntreeAvoirSetId"" AS avoir_id,
       la.""TotalNet""         AS ancien_net,
       la.""Qte""              AS qte_rendue,
       le.""Net""              AS cout_boite,
       le.""Remise""           AS remise_boite,
       le.""PrixAchatTtc""     AS ttc_boite
  FROM ""LigneAvoirSet"" la
  JOIN ""LigneEntrees"" le ON le.""Id"" = la.""LigneEntreeSetId""
 WHERE la.""TotalNet"" < 0;

ALTER TABLE ""LigneAvoirSet"" DISABLE TRIGGER USER;

UPDATE ""LigneAvoirSet"" la
   SET ""TotalNet""    = round(r.cout_boite   * r.qte_rendue, 2),
       ""TotalRemise"" = round(r.remise_boite * r.qte_rendue, 2),
       ""TotalTtc""    = round(r.ttc_boite    * r.qte_rendue, 2)
  FROM ""_ReparationAvoirsBonusAberrant"" r
 WHERE r.ligne_avoir_id = la.""Id"";

ALTER TABLE ""LigneAvoirSet"" ENABLE TRIGGER USER;

-- Écriture hors triggers ⇒ ré-enfilage explicite, sinon les faits gardent l'ancien montant.
INSERT INTO ""AchatsRecomputeQueue""(""EntreeId"")
SELECT DISTINCT avoir_id FROM ""_ReparationAvoirsBonusAberrant"";
";

    /// <summary>
    /// The duplicated entry ids are copied to a snapshot table before the DELETE, since the groups
    /// no longer exist afterwards. Each group keeps only its highest Id; for example, rows 5, 9 and
    /// 12 sharing a pair leave only 12. Dropping the table first lets the script be re-run.
    /// </summary>
    public const string ScriptDedoublonnage = @"
DROP TABLE IF EXISTS ""_DedoublonnageFaitAchats"";

CREATE TABLE ""_DedoublonnageFaitAchats"" AS
SELECT ""EntreeId"" AS entree_id
  FROM ""FaitAchats""
 GROUP BY ""EntreeId"", ""LigneEntreeId""
HAVING count(*) > 1;

DELETE FROM ""FaitAchats"" f
 USING (SELECT ""EntreeId"", ""LigneEntreeId"", max(""Id"") AS garde
          FROM ""FaitAchats""
         GROUP BY ""EntreeId"", ""LigneEntreeId""
        HAVING count(*) > 1) d
 WHERE f.""EntreeId"" = d.""EntreeId""
   AND f.""LigneEntreeId"" = d.""LigneEntreeId""
   AND f.""Id"" <> d.garde;

INSERT INTO ""AchatsRecomputeQueue""(""EntreeId"")
SELECT DISTINCT entree_id FROM ""_DedoublonnageFaitAchats"";
";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The credit-note repair runs before deduplication, and both scripts queue their entries
        // for recalculation.
        migrationBuilder.Sql(ScriptReparationAvoirs);
        migrationBuilder.Sql(ScriptDedoublonnage);

        // This must follow ScriptDedoublonnage, because creating a unique index fails while
        // duplicate pairs remain.
        migrationBuilder.CreateIndex(
            name: "UX_FaitAchats_Grain",
            table: "FaitAchats",
            columns: new[] { "EntreeId", "LigneEntreeId" },
            unique: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Only the index is dropped; repaired amounts and deleted fact rows are not restored.
        migrationBuilder.DropIndex(name: "UX_FaitAchats_Grain", table: "FaitAchats");
    }
}
