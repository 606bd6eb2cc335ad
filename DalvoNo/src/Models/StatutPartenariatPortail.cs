namespace DalvoNo.Models;

/// <summary>
/// State of a partnership request on the portal.
/// </summary>
public enum StatutPartenariatPortail
{
    EnAttente,
    Accepte,
    Refuse,
}
