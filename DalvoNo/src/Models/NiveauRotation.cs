namespace DalvoNo.Models;

/// <summary>
/// How fast a product sells.
/// </summary>
public enum NiveauRotation
{
    Nulle,
    Faible,
    Moyenne,
    Forte,
}
