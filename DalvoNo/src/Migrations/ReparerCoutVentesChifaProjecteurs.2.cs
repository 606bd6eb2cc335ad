using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260902230000_ReparerCoutVentesChifaProjecteurs")]
    public partial class ReparerCoutVentesChifaProjecteurs : Migration
    {
        /// <summary>
        /// Existing rows receive 0 through the DEFAULT, which lets NOT NULL succeed on non-empty
        /// tables. numeric(12,2) keeps two decimals and ten integer digits, so the largest value is
        /// 9999999999.99.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rattrape la base serveur où la migration précédente (20260831140000) a été
            // marquée appliquée sans avoir réellement exécuté ses AddColumn (échec de migrate,
            // état PENDING figé en prod). Postgres/EF NE RÉ-EXÉCUTE PAS une migration déjà
            // marquée appliquée : il faut donc une nouvelle migration APRÈS, avec le SQL idempotent
            // indépendant de la version EF (le modèle a changé, donc migrations ≠ modèle sinon).
            // Sans IF NOT EXISTS, elle plante aussi ("column already exists") sur une base saine.
            migrationBuilder.Sql(@"
ALTER TABLE ""LignesVenteChifa"" ADD COLUMN IF NOT EXISTS ""CoutVente"" numeric(12,2) NOT NULL DEFAULT 0;
ALTER TABLE ""LignesVenteProjecteurs"" ADD COLUMN IF NOT EXISTS ""CoutVente"" numeric(12,2) NOT NULL DEFAULT 0;
");
        }

        /// <summary>
        /// Reverting this migration leaves both columns in place, so a database that was already
        /// healthy keeps the same schema.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
