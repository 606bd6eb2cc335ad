/*
 * Immutable record of one insured person's chronic treatment end and products.
 */
namespace DalvoNo.Modules.CHIFA.Projections;

public sealed record FinTraitementChronique(
    string     NumAssure,
    string     RangAd,
    string?    Nom,
    DateTime   Fin,
    DateTime   DerniereDelivrance,
    IReadOnlyList<string> Produits);
