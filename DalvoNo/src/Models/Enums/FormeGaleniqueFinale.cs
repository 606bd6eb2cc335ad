namespace DalvoNo.Models.Enums;

/// <summary>
/// Pharmaceutical form of a compounded preparation.
/// </summary>
public enum FormeGaleniqueFinale
{
    Gelule,
    Pommade,
    Creme,
    Solution,
    Sirop,
    Suppositoire,
    Poudre,
}
