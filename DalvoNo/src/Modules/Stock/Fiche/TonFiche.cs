namespace DalvoNo.Modules.Stock.Fiche;

/// <summary>
/// Ton d'une pastille, d'un chiffre ou d'une ligne de fiche : il choisit la couleur d'affichage.
/// Positif, Avertissement et Alerte sont les noms que d'autres écrans donnent aux tons Succes,
/// Attention et Danger.
/// </summary>
public enum TonFiche
{
    Neutre,
    Info,
    Succes,
    Attention,
    Danger,
    Positif = Succes,
    Avertissement = Attention,
    Alerte = Danger,
}
