namespace DalvoNo.Models;

/// <summary>
/// What a supplier sells.
/// </summary>
public enum TypeFournisseur
{
    Medicament,
    Parapharmacie,
}
