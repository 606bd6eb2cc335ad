namespace DalvoNo.Models;

/// <summary>
/// Type of an attribute's value.
/// </summary>
public enum DataType
{
    Texte,
    Nombre,
    Booleen,
    Date,
    Liste,
}
