namespace DalvoNo.Models;

/// <summary>
/// State of a client's order.
/// </summary>
public enum StatutCommandeClient
{
    Demandee,
    EnAttente,
    Commande,
    Disponible,
    RecupereeClient,
    Livre,
    Annule,
    Abandonnee,
}
