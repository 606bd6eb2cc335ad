/*
 * Entity Framework Core migration that corrects the stock transaction type of movements tied to
 * loss exits (exchange sent, damaged, expired, inventory) by running one PostgreSQL script. The
 * script collects mismatched rows into a work table, updates them with user triggers disabled,
 * queues the affected products for statistics recomputation, then drops the work table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Reconstitue le type des mouvements de stock des pertes (échange perdu,
    /// produit abîmé/périmé, ajustement d'inventaire).
    ///
    /// Le type réel :
    ///   * échange perdu        -> SORTIE_ECHANGE (8)
    ///   * produit abîmé        -> PRODUIT_ABIME (17)
    ///   * produit périmé       -> PRODUIT_PERIME (18)
    ///   * ajustement inventaire-> AJUSTEMENT_INVENTAIRE (12)
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260822100000_ReparerTypeMouvementsPertes")]
    public partial class ReparerTypeMouvementsPertes : Migration
    {
        /// <summary>
        /// The CASE appears twice so only rows whose current type differs are collected; already
        /// correct rows are neither updated nor queued. Inner joins skip transactions without both
        /// an exit line and an entry line. Example: a SortieProduitsPerimesSet transaction typed 17
        /// becomes 18, and its entry line's product is queued once through DISTINCT. DROP TABLE IF
        /// EXISTS clears any leftover work table before it is recreated.
        /// </summary>
        public const string Script = @"
DROP TABLE IF EXISTS ""_ReparationTypeMouvement"";

CREATE TABLE ""_ReparationTypeMouvement"" AS
SELECT st.""Id"" AS tx_id,
       le.""ProduitId"" AS produit_id,
       CASE s.""Discriminator""
           WHEN 'SortieEchangeEnvoyeSet'    THEN 8   -- SORTIE_ECHANGE
           WHEN 'SortieProduitsAbimesSet'   THEN 17  -- PRODUIT_ABIME
           WHEN 'SortieProduitsPerimesSet'  THEN 18  -- PRODUIT_PERIME
           WHEN 'SortieInventaireSet'       THEN 12  -- AJUSTEMENT_INVENTAIRE
       END AS type_reel
  FROM ""StockTransactions"" st
  JOIN ""LigneSorties"" ls ON ls.""Id"" = st.""LigneSortieId""
  JOIN ""Sorties""      s  ON s.""Id""  = ls.""SortieId""
  JOIN ""LigneEntrees"" le ON le.""Id"" = st.""LigneEntreeId""
 WHERE s.""Discriminator"" IN ('SortieEchangeEnvoyeSet', 'SortieProduitsAbimesSet',
                              'SortieProduitsPerimesSet', 'SortieInventaireSet')
   AND st.""StockTransactionType"" <> CASE s.""Discriminator""
           WHEN 'SortieEchangeEnvoyeSet'    THEN 8
           WHEN 'SortieProduitsAbimesSet'   THEN 17
           WHEN 'SortieProduitsPerimesSet'  THEN 18
           WHEN 'SortieInventaireSet'       THEN 12
       END;

ALTER TABLE ""StockTransactions"" DISABLE TRIGGER USER;

UPDATE ""StockTransactions"" st
   SET ""StockTransactionType"" = r.type_reel
  FROM ""_ReparationTypeMouvement"" r
 WHERE r.tx_id = st.""Id"";

ALTER TABLE ""StockTransactions"" ENABLE TRIGGER USER;

INSERT INTO ""StatsRecomputeQueue""(""ProduitId"")
SELECT DISTINCT produit_id FROM ""_ReparationTypeMouvement"";

DROP TABLE ""_ReparationTypeMouvement"";";

        /// <summary>
        /// Up passes the whole script to a single Sql call, so its statements run in the order
        /// written.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(Script);
        }

        /// <summary>
        /// Down is empty, so reverting this migration leaves the corrected types and the queued
        /// products in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
