namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Filtre de la liste des échéances des ventes à crédit.</summary>
public enum FiltreCreances
{
    /// <summary>
    /// Toutes comes first, so an unset filter defaults to the full list.
    /// </summary>
    Toutes,
    Echues,
    AVenir
}
