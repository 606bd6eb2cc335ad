namespace DalvoNo.Models;

/// <summary>
/// Marge minimum obligatoire d'un produit.
/// Un produit sans ligne ici n'a pas de marge obligatoire : la saisie reste libre.
/// </summary>
public class MargeMinimumProduitSet
{
    public Guid ProduitId { get; set; }

    /// <summary>
    /// Pas de validation ici, comme les autres champs numériques du modèle.
    /// </summary>
    public decimal MargeMinimum { get; set; }

    /// <summary>
    /// The default is local time, set when the object is built, not when it is saved.
    /// </summary>
    public DateTime ModifieLe { get; set; } = DateTime.Now;

    public virtual ProduitSet Produit { get; set; }
}
