namespace DalvoNo.Models;

/// <summary>
/// Document a supplier entry comes with.
/// </summary>
public enum TypeEntree
{
    Facture,
    BL,
}
