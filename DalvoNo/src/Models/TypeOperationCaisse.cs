namespace DalvoNo.Models;

/// <summary>
/// Direction of a cash operation: 0 money in, 1 money out (the migrations' SQL relies on it).
/// </summary>
public enum TypeOperationCaisse
{
    Entree = 0,
    Sortie = 1,
}
