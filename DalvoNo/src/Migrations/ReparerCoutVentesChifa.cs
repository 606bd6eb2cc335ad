using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Répare le coût d'achat perdu sur les lignes de vente déjà saisies. Cela concerne les lignes
    /// où <c>PrixAchat = 0</c>. Le coût réel est repris de la ligne d'entrée liée
    /// (<c>LigneEntrees.Net</c>). La marge de la ligne est ensuite recalculée
    /// (<c>TotalVente − coût réel × Qte</c>).
    ///
    /// La marge d'en-tête (<c>Sorties.TotalMarge</c>) est la somme des marges de SES lignes
    /// (cf. <c>SortieEntityViewModel</c>). Elle est donc recalculée sur toutes les lignes des
    /// ventes touchées.
    ///
    /// Agit directement en SQL. Les triggers utilisateur sont désactivés pendant les mises à jour.
    /// Les ventes corrigées sont ensuite mises en file pour le recalcul analytique.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260821190000_ReparerCoutVentesChifa")]
    public partial class ReparerCoutVentesChifa : Migration
    {
        /// <summary>
        /// Seule instruction de la migration, exécutée par <see cref="Up"/>.
        /// </summary>
        public const string Script = @"
DROP TABLE IF EXISTS ""_ReparationCoutChifa"";

CREATE TABLE ""_ReparationCoutChifa"" AS
SELECT ls.""Id"" AS ligne_id, ls.""SortieId"" AS sortie_id, le.""Net"" AS cout_reel
  FROM ""LigneSorties"" ls
  JOIN ""LigneEntrees"" le ON le.""Id"" = ls.""LigneEntreesId""
 WHERE ls.""PrixAchat"" = 0
   AND le.""Net"" > 0;

ALTER TABLE ""LigneSorties"" DISABLE TRIGGER USER;
ALTER TABLE ""Sorties"" DISABLE TRIGGER USER;

UPDATE ""LigneSorties"" ls
   SET ""PrixAchat""       = r.cout_reel,
       ""TotalMajoration"" = ls.""TotalVente"" - r.cout_reel * ls.""Qte""
  FROM ""_ReparationCoutChifa"" r
 WHERE r.ligne_id = ls.""Id"";

-- Marge d'en-tête = somme des marges de SES lignes (cf. SortieEntityViewModel), donc
-- recalculée sur toutes les lignes de la vente, pas seulement celles qu'on vient de corriger.
UPDATE ""Sorties"" s
   SET ""TotalMarge"" = COALESCE((SELECT SUM(l.""TotalMajoration"")
                                   FROM ""LigneSorties"" l
                                  WHERE l.""SortieId"" = s.""Id""), 0)
 WHERE s.""Id"" IN (SELECT DISTINCT sortie_id FROM ""_ReparationCoutChifa"");

ALTER TABLE ""Sorties"" ENABLE TRIGGER USER;
ALTER TABLE ""LigneSorties"" ENABLE TRIGGER USER;

INSERT INTO ""AnalyticsRecomputeQueue""(""SortieId"")
SELECT DISTINCT sortie_id FROM ""_ReparationCoutChifa"";

DROP TABLE ""_ReparationCoutChifa"";";

        /// <summary>
        /// Runs the whole repair as one SQL batch. The work table is filled before any line
        /// changes, so the header recalculation and the queue still see the repaired sales after
        /// their PrixAchat is no longer 0. Lines with no linked receipt line, or with Net of zero
        /// or less, are left untouched.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Example line margin: TotalVente 500, Net 120, Qte 3 gives 500 − 120 × 3 = 140. A
            // sale whose lines sum to NULL gets a header margin of 0. The queue insert comes after
            // triggers are re-enabled, so only the two updates run without user triggers.
            migrationBuilder.Sql(Script);
        }

        /// <summary>
        /// Empty on purpose: rolling back leaves the repaired costs and margins in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Migration one-shot, non réversible.
        }
    }
}
