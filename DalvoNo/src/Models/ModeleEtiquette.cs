namespace DalvoNo.Models;

/// <summary>
/// Layout of a lot label.
/// </summary>
public enum ModeleEtiquette
{
    Standard,
    Compact,
}
