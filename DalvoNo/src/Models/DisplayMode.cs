namespace DalvoNo.Models;

/// <summary>
/// How a category attribute is shown.
/// </summary>
public enum DisplayMode
{
    Texte,
    Liste,
    Case,
}
