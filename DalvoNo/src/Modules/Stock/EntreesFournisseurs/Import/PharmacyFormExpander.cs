using System.Text.RegularExpressions;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Développe les abréviations de forme et de conditionnement des libellés du catalogue
/// (CPR → COMPRIME…), pour que le modèle compare les mêmes mots que les règles du prompt.
/// </summary>
public static class PharmacyFormExpander
{
    private static readonly Dictionary<string, string> Formes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CPR"] = "COMPRIME", ["CP"] = "COMPRIME", ["CPPEL"] = "COMPRIME PELLICULE", ["GEL"] = "GELULE",
        ["GTTE"] = "GOUTTES", ["INJ"] = "INJECTABLE", ["SP"] = "SIROP", ["OVL"] = "OVULE",
        ["AMP"] = "AMPOULE", ["FL"] = "FLACON", ["BTE"] = "BOITE",
    };

    private static readonly Regex Mot = new(@"\b[A-Za-z]+\b", RegexOptions.Compiled);

    public static string Expand(string? libelle)
        => string.IsNullOrEmpty(libelle) ? string.Empty
            : Mot.Replace(libelle, m => Formes.TryGetValue(m.Value, out var forme) ? forme : m.Value);
}
