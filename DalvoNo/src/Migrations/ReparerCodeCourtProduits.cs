using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260820202716_ReparerCodeCourtProduits")]
    public partial class ReparerCodeCourtProduits : Migration
    {
        /// <summary>
        /// Reparation des codes courts : il faut reaffecter un code a partir
        /// de la sequence pour chaque produit dont le code est encore a 0.
        ///
        /// BigInt vaut 0 par defaut : un code egal a 0 designe un produit sans
        /// code attribue.
        /// </summary>
        public const string SqlReparation =
            "UPDATE \"Produits\"\r\n"
            + "SET \"CodeCourt\" = nextval('\"ProduitCodeCourtSeq\"')\r\n"
            + "WHERE \"CodeCourt\" = 0;";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row still at 0 draws its own nextval, so the new codes stay distinct and follow
            // the sequence; a rerun touches only rows still at 0.
            migrationBuilder.Sql(SqlReparation);
        }

        /// <summary>
        /// Rolling back keeps the assigned codes and does not rewind the sequence, so products
        /// never return to 0.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Il est volontairement impossible de revenir en arriere :
            // on laisse donc Down vide.
        }
    }
}
