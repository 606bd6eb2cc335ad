namespace DalvoNo.Models;

/// <summary>
/// Type of a value.
/// </summary>
public enum TypeDonnee
{
    Texte,
    Nombre,
    Booleen,
    Date,
    Liste,
}
