namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Request for reorder suggestions for one supplier. Type only affects the historical builder, so
/// filtering by product type must be done by the client when using the union response.
/// </summary>
public record SuggestionsRequest(
    Guid FournisseurId,
    bool BesoinsSeulement = false,
    /// <summary>Filtre par type de produit (Tous / UFB / LSB / Autres) pour le
    /// builder historique uniquement. Côté V2 : ignoré, la fonction Suggestions
    /// renvoie toujours l'union — c'est le mobile/web qui filtre via
    /// <see cref="UnionSuggestionsResponse"/>.</summary>
    TypeProduitCommande Type = TypeProduitCommande.Tous);
