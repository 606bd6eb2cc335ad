namespace DalvoNo.Models;

/// <summary>
/// Kind of a manual stock adjustment.
/// </summary>
public enum TypeAjustementStock
{
    AjusterQte,
    FauxStock,
}
