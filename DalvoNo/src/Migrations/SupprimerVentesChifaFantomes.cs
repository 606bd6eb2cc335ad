using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

namespace DalvoNo.Migrations;

/// <summary>
/// Supprime les ventes chifa (SortieVenteChifaSet) « fantômes » : des coquilles à 0 DA, sans ligne,
/// sans opération de caisse, etc., restées orphelines d'un ancien bug (elles provoquaient une erreur
/// « utilisée ailleurs »). Critères volontairement stricts : on ne touche que ces coquilles vides,
/// jamais une vraie facture (la suppression de facture, elle, ne gère pas les ventes amenées).
/// Idempotente (DELETE sans effet si rien à supprimer). Script réutilisé par les tests de migration.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260910090000_SupprimerVentesChifaFantomes")]
public partial class SupprimerVentesChifaFantomes : Migration
{
    /// <summary>
    /// Public so migration tests run the same text. Only zero-total chifa templates qualify; a null
    /// Versement counts as zero via COALESCE, and any line, cash operation, sales fact or Sorties
    /// row pointing here through ReliquatDeSortieId keeps the row.
    /// </summary>
    public const string Script = """

        DELETE FROM "Sorties" s
         WHERE s."Discriminator" = 'SortieVenteChifaSet'
           AND s."IsInstance" = false
           AND s."TotalSortie" = 0 AND s."TotalNet" = 0 AND COALESCE(s."Versement", 0) = 0
           AND NOT EXISTS (SELECT 1 FROM "LigneSorties"        l WHERE l."SortieId" = s."Id")
           AND NOT EXISTS (SELECT 1 FROM "OperationCaisseSet"  o WHERE o."SortieId" = s."Id")
           AND NOT EXISTS (SELECT 1 FROM "FaitVentes"          f WHERE f."SortieId" = s."Id")
           AND NOT EXISTS (SELECT 1 FROM "Sorties"             r WHERE r."ReliquatDeSortieId" = s."Id");
        """;

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A rerun deletes nothing once the empty shells are gone.
        migrationBuilder.Sql(Script);
    }

    /// <summary>
    /// Left empty on purpose: rolling back keeps the migration history consistent but never
    /// restores deleted rows.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Non réversible : des coquilles vides n'avaient aucune raison d'exister.
    }
}
