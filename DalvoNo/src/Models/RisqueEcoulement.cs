namespace DalvoNo.Models;

/// <summary>
/// Risk that stock is not sold before it expires.
/// </summary>
public enum RisqueEcoulement
{
    Indetermine,
    Faible,
    Moyen,
    Eleve,
}
