namespace DalvoNo.Modules.Stock.Fiche;

/// <summary>
/// Une pastille de la zone de statut ; son aspect vient de <see cref="TonFiche"/>.
/// </summary>
public sealed class PastilleFiche
{
    public string Texte { get; init; }

    /// <summary>
    /// Longer explanatory text for the badge.
    /// </summary>
    public string Explication { get; init; }

    public TonFiche Ton { get; init; }
}
