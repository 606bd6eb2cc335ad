namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Filtre de la liste des échéances des ventes à crédit.</summary>
public enum FiltreCreances
{
    /// <summary>
    /// Toutes comes first, so an unset filter defaults to the full list.
    /// </summary>
    Toutes,
    Echues,
    AVenir,

    // Other names of the members above, as the agent spells them; written on the wire under the first name.
    Tous = Toutes,
}
