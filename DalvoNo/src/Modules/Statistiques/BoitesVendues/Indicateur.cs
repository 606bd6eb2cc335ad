using System.Globalization;

namespace DalvoNo.Modules.Statistiques.BoitesVendues;

/// <summary>
/// Un indicateur du bandeau de synthèse (boîtes vendues, CA, bénéfice, marge, tickets…),
/// avec sa variation par rapport à la période de référence. La variation est signée ;
/// <see cref="HausseFavorable"/> indique si la hausse est « en mieux » (ce n'est pas le cas
/// des retours, par exemple), ce qui règle la couleur.
/// </summary>
public sealed class Indicateur
{
    public string Titre { get; init; }
    public string Valeur { get; init; }
    /// <summary>Détail sous la valeur (« soit 45,8 boîtes »).</summary>
    public string? Detail { get; init; }

    /// <summary>Variation signée en %, ou <c>null</c> si la référence manque ou vaut zéro.</summary>
    public double? Variation { get; init; }

    /// <summary>Étiquette de la référence (« N-1 », « P-1 », « Objectif »), affichée sous la variation.</summary>
    public string? Reference { get; init; }

    /// <summary>Variation déjà exprimée en points (« +0,90 pt »), pour les ratios comme le taux de marge.</summary>
    public bool EnPoints { get; init; }

    /// <summary>Dans quel sens la variation est « en mieux » : la plupart des indicateurs montent, pas les retours.</summary>
    public bool HausseFavorable { get; init; } = true;

    public bool HasVariation => Variation.HasValue;

    /// <summary>Variation en mieux (couleur verte).</summary>
    public bool EstFavorable => Variation is { } v && (HausseFavorable ? v >= 0 : v <= 0);
    /// <summary>Variation en moins (couleur rouge).</summary>
    public bool EstDefavorable => HasVariation && !EstFavorable;

    public string VariationStr
    {
        get
        {
            // No reference gives an empty string, hiding the line.
            if (Variation is not { } v) return "";
            // Positive values get an explicit plus sign; negatives keep their own minus. Formatted
            // in French culture with one optional decimal, e.g. 12.34 gives "▲ +12,3 %" and -0.9
            // in points gives "▼ -0,9 pt".
            return (v >= 0 ? "▲ +" : "▼ ") + v.ToString("0.#", CultureInfo.GetCultureInfo("fr-FR"))
                + (EnPoints ? " pt" : " %");
        }
    }
}
