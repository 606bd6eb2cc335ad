namespace DalvoNo.Modules.Produits.Trace;

/// <summary>Provenance d'un lot : le type d'entrée qui l'a fait entrer en stock.</summary>
public enum NatureEntree
{
    Fournisseur,
    /// <summary>Achat fournisseur : même valeur que <see cref="Fournisseur"/>.</summary>
    Achat = Fournisseur,
    Inventaire,
    Regularisation,
    AchatClient,
    EchangeRecu,
}
