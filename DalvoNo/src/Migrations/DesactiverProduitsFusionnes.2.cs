using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations
{
    /// <summary>
    /// Désactive les produits fusionnés (IsActive = false) pour qu'ils
    /// disparaissent des listings et ne soient plus proposés en réception.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260920100000_DesactiverProduitsFusionnes")]
    public partial class DesactiverProduitsFusionnes : Migration
    {
        public DesactiverProduitsFusionnes()
        {
        }

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows whose FusionneVers is set are changed; running it again just rewrites
            // false. Unmerged products keep their current IsActive value.
            migrationBuilder.Sql(
                "UPDATE \"Products\" SET \"IsActive\" = false WHERE \"FusionneVers\" IS NOT NULL");
        }

        /// <summary>
        /// Rolling back leaves merged products inactive, since their earlier IsActive values were
        /// never saved.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
