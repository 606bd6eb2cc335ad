namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Body de la requete de quantite globale (toutes commandes fournisseur confondues) d'un produit.
/// </summary>
/// <param name="ProduitId">Le produit dont les besoins sont a marquer.</param>
/// <param name="Commande">True = la quantite globale a ete passee chez le fournisseur.</param>
public record BesoinMarquerCommandeRequest(
    Guid ProduitId,
    bool Commande
);
