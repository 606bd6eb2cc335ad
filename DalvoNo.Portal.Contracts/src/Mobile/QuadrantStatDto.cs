/*
 * Immutable record for one named product group with counts, totals and colour text.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record QuadrantStatDto(
    string Nom,
    string Description,
    int NbProduits,
    decimal CA,
    decimal Marge,
    string Couleur);
