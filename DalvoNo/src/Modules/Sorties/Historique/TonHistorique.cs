namespace DalvoNo.Modules.Sorties.Historique;

/// <summary>Tonalité visuelle d'un événement de l'historique d'une vente.</summary>
public enum TonHistorique
{
    Neutre,
    Info,
    Succes,
    Attention,
    Danger,
}
