namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Résultat de chargement de la vue. <paramref name="Echec"/> non nul : le stock ou le
/// référentiel CHIFA n'a pas pu être lu — <paramref name="Tueurs"/> est alors vide.
/// <paramref name="Fiches"/> : les fiches CHIFA lues pour les codes en stock.
/// </summary>
public sealed record ChargementTueurs(
    IReadOnlyList<ProduitTueur> Tueurs,
    string? Echec,
    IReadOnlyDictionary<string, FicheChifaTarifaire> Fiches)
{
    /// <summary>
    /// A failure also carries empty fiches, so callers never see a partial reference set.
    /// </summary>
    public static ChargementTueurs EnEchec(string message) => new(Array.Empty<ProduitTueur>(), message, AucuneFiche);

    /// <summary>
    /// Empty stock is not a failure: Echec stays null.
    /// </summary>
    public static ChargementTueurs Aucun() => new(Array.Empty<ProduitTueur>(), null, AucuneFiche);

    private static readonly IReadOnlyDictionary<string, FicheChifaTarifaire> AucuneFiche =
        new Dictionary<string, FicheChifaTarifaire>();
}
