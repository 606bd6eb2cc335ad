namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Nature d'une pièce d'achat.</summary>
public enum CategorieAchat
{
    /// <summary>
    /// Values are implicit, so the declaration order fixes the number of each category.
    /// </summary>
    Entree,
    Avoir,
    RemiseFinanciere,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    Remise = RemiseFinanciere,
}
