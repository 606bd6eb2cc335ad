namespace DalvoNo.Models.Enums;

/// <summary>
/// Physical state of a preparation ingredient.
/// </summary>
public enum FormePhysique
{
    Solide,
    Liquide,
    Pateux,
    Gazeux,
}
