/*
 * Immutable record pairing a product Guid and decimal quantity with an optional string.
 */
namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa;

public sealed record LigneOrdonnanceRequest(Guid ProduitId, decimal Qte, string? ProduitPrescritGeneric = null);
