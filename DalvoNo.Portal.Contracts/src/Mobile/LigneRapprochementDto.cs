/*
 * Describes one product line in a reconciliation, setting ordered, invoiced and received figures
 * side by side.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Each expected value sits beside its invoiced or received counterpart, and Ecarts lists the
/// discrepancies found for this line.
/// </summary>
public record LigneRapprochementDto(
    Guid ProduitId,
    string Produit,
    decimal QteCommandee,
    decimal QteFacturee,
    decimal QteRecue,
    decimal UgAttendue,
    decimal UgRecue,
    decimal PrixCommande,
    decimal PrixFacture,
    decimal RistourneAttendue,
    decimal RistourneRecue,
    IReadOnlyList<EcartRapprochementMobile> Ecarts);
