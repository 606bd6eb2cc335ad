namespace DalvoNo.Models;

/// <summary>
/// What a register photo shows.
/// </summary>
public enum TypePhotoOrdonnancier
{
    Ordonnance,
    CNI,
    Patient,
    Pharmacien,
}
