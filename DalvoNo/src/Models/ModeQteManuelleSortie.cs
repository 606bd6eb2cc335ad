namespace DalvoNo.Models;

/// <summary>
/// Which products let the quantity be typed on a sale line.
/// </summary>
public enum ModeQteManuelleSortie
{
    TousLesProduits,
    ProduitsDesignes,
}
