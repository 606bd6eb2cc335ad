namespace DalvoNo.Models;

/// <summary>
/// State of a client's order.
/// </summary>
public enum StatutCommandeClient
{
    EnAttente,
    // Other name of EnAttente, the initial status as the agent spells it; stored under EnAttente.
    Demandee = EnAttente,
    Commande,
    Disponible,
    RecupereeClient,
    Livre,
    Annule,
    Abandonnee,
}
