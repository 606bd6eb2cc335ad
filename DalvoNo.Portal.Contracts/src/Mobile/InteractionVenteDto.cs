namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Alerte d'interaction médicamenteuse liée à une vente.
/// </summary>
public record InteractionVenteDto(
    string ProduitA,
    string ProduitB,
    string Niveau,
    string Severite,
    string Description,
    string ConduiteATenir);
