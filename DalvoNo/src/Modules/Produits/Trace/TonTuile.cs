namespace DalvoNo.Modules.Produits.Trace;

/// <summary>Ton d'affichage d'une tuile, d'une pastille ou d'un mouvement de la trace.</summary>
public enum TonTuile
{
    Neutre,
    Info,
    Succes,
    Alerte,
    Danger
}
