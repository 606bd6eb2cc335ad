namespace DalvoNo.Models;

/// <summary>
/// How urgent reordering a product is.
/// </summary>
public enum NiveauUrgence
{
    Rupture,
    Critique,
    Surveiller,
    Confortable,
    Dormant,
}
