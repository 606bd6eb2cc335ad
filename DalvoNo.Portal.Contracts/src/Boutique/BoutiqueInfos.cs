namespace DalvoNo.Portal.Contracts.Boutique;

// Infos propres de la boutique en ligne — vitrine + commande.

/// <summary>Disponibilité en vitrine — calcul <b>live</b> côté serveur.</summary>
public enum DisponibiliteVitrine
{
    /// <summary>Stock G &gt; seuil d'alerte.</summary>
    EnStock,

    /// <summary>Stock G &gt; 0 et ≤ seuil d'alerte.</summary>
    DernieresPieces,

    /// <summary>Stock G nul ou négatif.</summary>
    Epuise
}

/// <summary>Mode de remise retenu pour la commande en ligne.</summary>
public enum ModeRemiseBoutique
{
    /// <summary>
    /// No explicit values are set, so the numeric value follows declaration order; inserting a
    /// member in the middle shifts every later one.
    /// </summary>
    Livraison,
    RetraitSurPlace
}

/// <summary>
/// Cycle d'un ordre de commande en ligne — la valeur numérique est le wire.
/// </summary>
public enum StatutCommandeBoutique
{
    /// <summary>
    /// Values are fixed explicitly because the number is what crosses the wire; append new states
    /// at the end and never renumber.
    /// </summary>
    Nouvelle = 0,
    Confirmee = 1,
    Preparee = 2,
    Expediee = 3,
    Livree = 4,
    Annulee = 5,
    Injoignable = 6
}
