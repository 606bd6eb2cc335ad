namespace DalvoNo.Models;

/// <summary>
/// State of a transfer through the portal.
/// </summary>
public enum StatutTransfertPortail
{
    EnAttenteEnvoi,
    EnAttente,
    Acceptee,
    Refusee,
    Annulee,
}
