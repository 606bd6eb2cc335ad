namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Ventilation d'une enveloppe au prorata des poids ; le reliquat d'arrondi va à la dernière ligne.
/// </summary>
public static class VentilationChifa
{
    /// <summary>
    /// Splits enveloppe by weight to two decimals; the last line takes the rounding remainder so
    /// the parts sum exactly. Example: 100 over weights 1,1,1 gives 33.33, 33.33, 33.34.
    /// </summary>
    public static decimal[] AuProrata(decimal enveloppe, IReadOnlyList<decimal> poids)
    {
        var n = poids?.Count ?? 0;
        var result = new decimal[n];
        // Null or empty weights, or a zero enveloppe, give all zeros.
        if (n == 0 || enveloppe == 0m) return result;
        decimal total = 0m;
        for (int i = 0; i < n; i++) total += poids[i];
        decimal somme = 0m;
        for (int i = 0; i < n - 1; i++)
        {
            // All-zero weights fall back to an even split.
            result[i] = total == 0m
                ? Math.Round(enveloppe / n, 2, MidpointRounding.AwayFromZero)
                : Math.Round(enveloppe * poids[i] / total, 2, MidpointRounding.AwayFromZero);
            somme += result[i];
        }
        result[n - 1] = enveloppe - somme;
        return result;
    }
}
