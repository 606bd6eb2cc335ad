namespace DalvoNo.Models;

/// <summary>
/// State of a transfer received from a partner pharmacy.
/// </summary>
public enum StatutEchangeEntrant
{
    Nouveau,
    AcceptationEnCours,
    Integre,
    Refuse,
    Annule,
}
