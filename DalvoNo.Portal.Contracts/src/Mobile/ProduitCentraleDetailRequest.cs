namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Corps JSON de la demande de détail d'un produit centrale.</summary>
public record ProduitCentraleDetailRequest(Guid ProduitId, Guid FournisseurId);
