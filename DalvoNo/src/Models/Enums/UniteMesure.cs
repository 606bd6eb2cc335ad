namespace DalvoNo.Models.Enums;

/// <summary>
/// Unit an ingredient quantity is measured in.
/// </summary>
public enum UniteMesure
{
    Gramme,
    Milligramme,
    Millilitre,
    Litre,
    Unite,
}
