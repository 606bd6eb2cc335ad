namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Nature d'une photo jointe à l'ordonnancier.</summary>
public enum TypePhotoOrdonnancierMobile
{
    /// <summary>
    /// Values are implicit, so the declaration order fixes each number.
    /// </summary>
    Ordonnance,
    CNI
}
