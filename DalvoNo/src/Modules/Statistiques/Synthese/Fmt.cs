using System.Globalization;

namespace DalvoNo.Modules.Statistiques.Synthese;

/// <summary>
/// Mise en forme des nombres et montants pour les textes de synthèse. Pur : aucune
/// dépendance d'affichage, les écrans appellent les mêmes helpers.
/// </summary>
public static class Fmt
{
    /// <summary>
    /// Always uses the fixed French culture, whatever the thread culture. Thousands are separated
    /// with a non-breaking space.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Montant en dinars, sans décimales : « 1 240 000 DA ». Grands montants abrégés en Md/M DA.</summary>
    public static string Da(decimal montant)
    {
        // The scale is chosen on the absolute value so that negative amounts get the same
        // abbreviation as positive ones: -2 500 000 gives "-2,5 M DA".
        var abs = Math.Abs(montant);
        // Up to two decimals, with trailing zeros dropped: 1 250 000 000 gives "1,25 Md DA".
        if (abs >= 1_000_000_000m)
            return (montant / 1_000_000_000m).ToString("0.##", Fr) + " Md DA";
        if (abs >= 1_000_000m)
            return (montant / 1_000_000m).ToString("0.##", Fr) + " M DA";
        // N0 rounds to a whole number of dinars: 499,6 shows as 500.
        return montant.ToString("N0", Fr) + " DA";
    }

    /// <summary>
    /// The decimal cast throws OverflowException for NaN, infinity or values beyond the decimal
    /// range.
    /// </summary>
    public static string Da(double montant) => Da((decimal)montant);

    /// <summary>Pourcentage déjà exprimé en points : « 12,5 % ».</summary>
    public static string Pct(double pourcent) => pourcent.ToString("0.#", Fr) + " %";

    /// <summary>
    /// The cast to double can lose the last decimal digits, which is harmless at one displayed
    /// decimal.
    /// </summary>
    public static string Pct(decimal pourcent) => Pct((double)pourcent);

    /// <summary>Variation signée en points : « +2,5 % » / « −2,5 % ».</summary>
    public static string Evolution(double pourcent)
    {
        // A value that rounds to 0 but is not exactly 0 still keeps its sign: 0.01 gives "+0 %".
        var abs = Math.Abs(pourcent).ToString("0.#", Fr) + " %";
        return pourcent > 0 ? "+" + abs
             : pourcent < 0 ? "−" + abs
             : abs;
    }

    /// <summary>Entier avec séparateur de milliers : « 12 450 ».</summary>
    public static string N(decimal valeur) => valeur.ToString("N0", Fr);
    /// <summary>
    /// The same overflow rule as Da(double) applies to the decimal cast.
    /// </summary>
    public static string N(double valeur) => ((decimal)valeur).ToString("N0", Fr);
    public static string N(int valeur) => valeur.ToString("N0", Fr);

    /// <summary>
    /// Part de <paramref name="partie"/> dans <paramref name="total"/> en pourcentage.
    /// Retourne 0 si le total est nul — jamais de division par zéro dans un texte.
    /// </summary>
    public static double Part(decimal partie, decimal total)
        => total == 0 ? 0 : (double)(partie / total) * 100;

    /// <summary>Variation entre deux valeurs, en points de pourcentage. <c>null</c> si la période de référence est nulle.</summary>
    public static double? Variation(decimal avant, decimal apres)
        => avant == 0 ? null : (double)((apres - avant) / Math.Abs(avant)) * 100;

    /// <summary>Liste lisible en prose : « A », « A et B », « A, B et C ». Coupe au-delà de <paramref name="max"/> avec un « et N autres ».</summary>
    public static string Liste(IEnumerable<string> elements, int max = 5)
    {
        // Blank items are removed before counting, so they are not included in "N autres".
        var liste = elements.Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        // Past the limit, the items are joined only with commas: with max 3 and 5 items you get
        // "A, B, C et 2 autres".
        if (liste.Count > max)
        {
            var tete = string.Join(", ", liste.Take(max));
            return $"{tete} et {liste.Count - max} autre{(liste.Count - max > 1 ? "s" : "")}";
        }
        return liste.Count switch
        {
            0 => "",
            1 => liste[0],
            _ => string.Join(", ", liste.Take(liste.Count - 1)) + " et " + liste[^1],
        };
    }

    /// <summary>Nombre + substantif accordé : « 1 médicament », « 4 médicaments ».</summary>
    public static string Pluriel(int n, string singulier, string? pluriel = null)
        => n.ToString("N0", Fr) + " " + (n <= 1 ? singulier : pluriel ?? singulier + "s");
}
