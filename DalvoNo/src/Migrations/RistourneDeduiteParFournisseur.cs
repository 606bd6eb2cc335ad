/*
 * Adds a non-null boolean column to EntreeSet and then runs raw SQL that sets it and rewrites some
 * net totals. Perimetre is a shared filter, PreuveDeduite is a subquery built on it, and Script
 * combines both into three updates that run in order, with lines updated before their entries.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Ajoute le drapeau <c>IsRistourneDeduite</c> aux entrees et le renseigne pour les factures fournisseur dont la remise est deduite du net (TotalNet = TotalTtc - TotalRemise).
    /// Pour les factures dont le net facture prouve la deduction, le net des lignes et de la facture est recalcule sur Brut - Remise.
    /// </summary>
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261104122921_RistourneDeduiteParFournisseur")]
    public partial class RistourneDeduiteParFournisseur : Migration
    {
        /// <summary>
        /// Filter placed straight after WHERE, so it must stay the first condition. A null
        /// IsRemiseFinanciere counts as false.
        /// </summary>
        private const string Perimetre = @"
       e.""EntreeType"" = 'EntreeFournisseurSet'
   AND NOT e.""IsRemiseGlobal""
   AND NOT COALESCE(e.""IsRemiseFinanciere"", false)
   AND e.""TotalRemise"" > 0";

        /// <summary>
        /// An entry is proven when TotalNetFacture is within 1 of TTC minus discount and more than
        /// 1 from TTC. For example, TTC 100, discount 10, invoiced 90.5 gives gaps of 0.5 and 9.5,
        /// so it is proven. Null or zero TotalNetFacture never qualifies.
        /// </summary>
        private const string PreuveDeduite = @"
SELECT e.""Id""
  FROM ""EntreeSet"" e
 WHERE " + Perimetre + @"
   AND e.""TotalRemise"" < e.""TotalTtc""
   AND COALESCE(e.""TotalNetFacture"", 0) <> 0
   AND abs(e.""TotalNetFacture"" - (e.""TotalTtc"" - e.""TotalRemise"")) <= 1
   AND abs(e.""TotalNetFacture"" - e.""TotalTtc"") > 1";

        /// <summary>
        /// The first update flags entries whose stored net already equals TTC minus discount,
        /// unless the invoiced net matches plain TTC instead. The last two updates skip rows that
        /// are already correct.
        /// </summary>
        public const string Script =
            @"
UPDATE ""EntreeSet"" e
   SET ""IsRistourneDeduite"" = true
 WHERE " + Perimetre + @"
   AND e.""TotalRemise"" < e.""TotalTtc""
   AND abs(e.""TotalNet"" - (e.""TotalTtc"" - e.""TotalRemise"")) <= 0.01
   AND NOT (COALESCE(e.""TotalNetFacture"", 0) <> 0
            AND abs(e.""TotalNetFacture"" - e.""TotalTtc"") <= 1
            AND abs(e.""TotalNetFacture"" - (e.""TotalTtc"" - e.""TotalRemise"")) > 1);

UPDATE ""LigneEntrees"" l
   SET ""TotalNet"" = l.""TotalTtc"" - l.""TotalRemise""
  FROM (" + PreuveDeduite + @") p
 WHERE l.""EntreeId"" = p.""Id""
   AND l.""TotalNet"" <> l.""TotalTtc"" - l.""TotalRemise"";

UPDATE ""EntreeSet"" e
   SET ""IsRistourneDeduite"" = true,
       ""TotalNet"" = e.""TotalTtc"" - e.""TotalRemise""
  FROM (" + PreuveDeduite + @") p
 WHERE e.""Id"" = p.""Id""
   AND (NOT e.""IsRistourneDeduite"" OR e.""TotalNet"" <> e.""TotalTtc"" - e.""TotalRemise"");";

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default false fills existing rows, which Script then sets to true where it
            // applies.
            migrationBuilder.AddColumn<bool>(
                name: "IsRistourneDeduite",
                table: "EntreeSet",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Must run after AddColumn because Script writes IsRistourneDeduite.
            migrationBuilder.Sql(Script);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the column is dropped; nets rewritten by Script are kept.
            migrationBuilder.DropColumn(
                name: "IsRistourneDeduite",
                table: "EntreeSet");
        }
    }
}
