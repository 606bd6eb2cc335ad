namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Nature d'une photo jointe à l'ordonnancier.</summary>
public enum TypePhotoOrdonnancierMobile
{
    /// <summary>
    /// Values are implicit, so the declaration order fixes each number.
    /// </summary>
    Ordonnance,
    CNI,

    // Appended (numbers of the members above unchanged): names the agent uses.
    Pharmacien,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    Client = CNI,
}
