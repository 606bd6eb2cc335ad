/*
 * Migrates data only, with one PostgreSQL script. It pairs each soft-deleted product whose stock
 * quantities, summed from Stock through its LigneEntrees, are nonzero with the single live product
 * that has the same NomCommercial and the same Medicaments membership. Products already named as
 * losers in an active ProduitMerges row are left out of the pairing. The script re-points
 * multi-row foreign keys, then folds or re-points the one-to-one ProduitStats and DimProduit rows,
 * and moves the lots last. Both temporary pairing tables are dropped at commit.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Un produit retiré qui porte encore son stock est replié sur le produit vivant (par nom),
    /// ses lots l'y suivant.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260908225506_RattacherLotsDesProduitsRetires")]
    public partial class RattacherLotsDesProduitsRetires : Migration
    {
        // Corps SQL exécuté par Up.
        public const string Script = @"
DROP TABLE IF EXISTS _reprise_produits_retires;

-- Paires (perdant retiré → gagnant vivant) que la règle sait trancher SEULE.
CREATE TEMP TABLE _reprise_produits_retires ON COMMIT DROP AS
SELECT r.""Id"" AS perdant, v.""Id"" AS gagnant
FROM ""Produits"" r
JOIN ""Produits"" v
       ON v.""NomCommercial"" = r.""NomCommercial""
      AND NOT v.""IsDeleted""
WHERE r.""IsDeleted""
  -- Il reste du stock RÉEL. La table Stock fait foi : LigneEntrees.""QteStock"" est un vestige
  -- non maintenu (constaté à 11 sur un lot intégralement vendu).
  AND COALESCE((SELECT SUM(s.""Qte"") FROM ""LigneEntrees"" l JOIN ""Stock"" s ON s.""LigneEntreeSetId"" = l.""Id""
                 WHERE l.""ProduitId"" = r.""Id""), 0) <> 0
  -- Une fusion centrale désigne déjà un gagnant → laisser faire ProduitMergeApplier.
  AND NOT EXISTS (SELECT 1 FROM ""ProduitMerges"" m
                   WHERE m.""LoserProduitId"" = r.""Id"" AND NOT m.""IsDeleted"")
  -- Même sous-type : un médicament ne se replie pas sur une parapharmacie homonyme.
  AND (EXISTS (SELECT 1 FROM ""Medicaments"" x WHERE x.""Id"" = r.""Id""))
    = (EXISTS (SELECT 1 FROM ""Medicaments"" x WHERE x.""Id"" = v.""Id""))
  -- Le nom vivant doit être UNIQUE : deux candidats, on ne devine pas.
  AND (SELECT COUNT(*) FROM ""Produits"" u
        WHERE NOT u.""IsDeleted"" AND u.""NomCommercial"" = r.""NomCommercial"") = 1;

-- Tables 1:1 (PK = ProduitId) : un seul perdant par gagnant peut être re-pointé.
DROP TABLE IF EXISTS _reprise_1a1;
CREATE TEMP TABLE _reprise_1a1 ON COMMIT DROP AS
SELECT DISTINCT ON (gagnant) perdant, gagnant
FROM _reprise_produits_retires ORDER BY gagnant, perdant;

-- 1. FK à cardinalité multiple.
UPDATE ""LignesCommande""        t SET ""ProduitId"" = r.gagnant FROM _reprise_produits_retires r WHERE t.""ProduitId"" = r.perdant;
UPDATE ""CommandesClients""      t SET ""ProduitId"" = r.gagnant FROM _reprise_produits_retires r WHERE t.""ProduitId"" = r.perdant;
UPDATE ""ProduitsManquantsSets"" t SET ""ProduitId"" = r.gagnant FROM _reprise_produits_retires r WHERE t.""ProduitId"" = r.perdant;
UPDATE ""FaitVentes""            t SET ""ProduitId"" = r.gagnant FROM _reprise_produits_retires r WHERE t.""ProduitId"" = r.perdant;
UPDATE ""FaitAchats""            t SET ""ProduitId"" = r.gagnant FROM _reprise_produits_retires r WHERE t.""ProduitId"" = r.perdant;

-- 2. Tables 1:1 : le gagnant garde la sienne, celle du perdant est repliée ; sinon re-pointée.
DELETE FROM ""ProduitStats"" s USING _reprise_produits_retires r
 WHERE s.""ProduitId"" = r.perdant
   AND (r.perdant NOT IN (SELECT perdant FROM _reprise_1a1)
        OR EXISTS (SELECT 1 FROM ""ProduitStats"" w WHERE w.""ProduitId"" = r.gagnant));
UPDATE ""ProduitStats"" s SET ""ProduitId"" = r.gagnant
  FROM _reprise_1a1 r WHERE s.""ProduitId"" = r.perdant;

DELETE FROM ""DimProduit"" d USING _reprise_produits_retires r
 WHERE d.""ProduitId"" = r.perdant
   AND (r.perdant NOT IN (SELECT perdant FROM _reprise_1a1)
        OR EXISTS (SELECT 1 FROM ""DimProduit"" w WHERE w.""ProduitId"" = r.gagnant));
UPDATE ""DimProduit"" d SET ""ProduitId"" = r.gagnant
  FROM _reprise_1a1 r WHERE d.""ProduitId"" = r.perdant;

-- 3. Les lots EN DERNIER : c'est ce UPDATE qui déclenche la migration du stock.
UPDATE ""LigneEntrees"" l SET ""ProduitId"" = r.gagnant
  FROM _reprise_produits_retires r WHERE l.""ProduitId"" = r.perdant;";

        /// <summary>
        /// Runs the whole Script as one SQL call, so its steps execute in the written order and the
        /// lots follow every other re-pointed reference.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // For the one-to-one tables, take losers 3 and 5 folding onto winner 9. DISTINCT ON
            // keeps only the pair (3, 9), so loser 5's rows are deleted. Loser 3's rows are
            // deleted if 9 already has one, and re-pointed to 9 otherwise.
            migrationBuilder.Sql(Script);
        }

        /// <summary>
        /// Down is empty, so reverting leaves re-pointed and deleted rows as they are. The pairs
        /// are not kept once the temp tables drop at commit.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
