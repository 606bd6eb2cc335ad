namespace DalvoNo.Modules.Produits.Trace;

/// <summary>Nature de la sortie qui a fait sortir un lot du stock.</summary>
public enum NatureSortie
{
    VenteLibre,
    VenteChifa,
    Preparation,
    EchangeEnvoye,
    Perimes,
    Abimes,
    Inventaire,
}
