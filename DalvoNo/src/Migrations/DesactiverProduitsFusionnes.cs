using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

/// <summary>
/// Désactive les produits fusionnés. Une fusion remet les lots du perdant chez le
/// gagnant ; la ligne du perdant est ici passée à <c>Actif=false</c>,
/// <c>IsDeleted=true</c> et <c>QteStock=0</c>.
///
/// Critère : la fusion est appliquée chez nous et n'est pas annulée au central, le
/// gagnant existe et n'est pas supprimé, le perdant n'a plus de lot (tous re-pointés),
/// et il n'a pas encore été désactivé. Rejouable sans effet.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260920100000_DesactiverProduitsFusionnes")]
public partial class DesactiverProduitsFusionnes : Migration
{
    /// <summary>
    /// The inner join on ProduitMergeApplieds limits this to merges applied locally. A product that
    /// lost several merges is still updated only once, with the same fixed values. The final OR
    /// test skips rows that already hold all three values, so a second run updates zero rows.
    /// </summary>
    public const string SqlUp = """
        UPDATE "Produits" p
        SET "Actif" = false,
            "IsDeleted" = true,
            "QteStock" = 0
        FROM "ProduitMerges" m
        JOIN "ProduitMergeApplieds" a ON a."MergeId" = m."Id"
        WHERE p."Id" = m."LoserProduitId"
          -- Une fusion annulée au central (pierre tombale sur la ligne de fusion) ne doit pas
          -- servir à enterrer un produit que l'officine revoit vivant.
          AND NOT m."IsDeleted"
          -- Sans successeur vivant, on ne retire rien : il ne resterait plus rien à vendre.
          AND EXISTS (SELECT 1 FROM "Produits" w
                       WHERE w."Id" = m."WinnerProduitId" AND NOT w."IsDeleted")
          -- Plus aucun lot : tout a bien été re-pointé, la ligne ne porte plus rien.
          AND NOT EXISTS (SELECT 1 FROM "LigneEntrees" l WHERE l."ProduitId" = p."Id")
          -- Les trois faits déjà posés ⇒ rien à faire (idempotence).
          AND (p."Actif" OR NOT p."IsDeleted" OR p."QteStock" <> 0);
        """;

    /// <summary>
    /// Only data changes here; the schema stays the same. Since Down is empty, rolling back leaves
    /// the deactivated products as they are.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(SqlUp);

    // Pas de retour arrière : Down ne fait rien.
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
