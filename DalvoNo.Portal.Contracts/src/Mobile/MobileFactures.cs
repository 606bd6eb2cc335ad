namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Résultat de la reconnaissance d'une ligne de facture analysée.</summary>
public static class StatutsLigneFacture
{
    /// <summary>
    /// Appris sits between Reconnu and Ambigu, a status that the thumbnail statuses lack.
    /// </summary>
    public const string Reconnu = "reconnu";
    public const string Appris = "appris";
    public const string Ambigu = "ambigu";
    public const string Inconnu = "inconnu";
}

/// <summary>Types de pièce fournisseur.</summary>
public static class TypesPieceFacture
{
    /// <summary>
    /// These values are case-sensitive: "BL" is uppercase while "Facture" is capitalised.
    /// </summary>
    public const string Facture = "Facture";
    public const string BL = "BL";
}
