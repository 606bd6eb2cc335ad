namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Helper pur du module CHIFA, sans dépendance WPF ni base de données.
/// </summary>
public static class PosologieHistoriqueChifa
{
    public const int LignesExaminees = 10;

    /// <summary>
    /// Forme de médicament la plus employée parmi jusqu'à 10 posologies récentes.
    /// Au nombre d'occurrences identiques, la plus récente l'emporte.
    /// </summary>
    public static string? FormeLaPlusEmployee(IEnumerable<string?>? posologiesRecentes)
    {
        // A null sequence and a sequence with no usable form both yield null, so callers fall back
        // on their own default.
        if (posologiesRecentes is null) return null;

        // The form is the second '$'-separated field; entries without one are skipped before Take,
        // so up to 10 usable forms are counted, not 10 raw entries.
        var formes = posologiesRecentes
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Split('$'))
            .Where(champs => champs.Length > 1 && !string.IsNullOrWhiteSpace(champs[1]))
            .Select(champs => champs[1].Trim())
            .Take(LignesExaminees)
            .ToList();
        if (formes.Count == 0) return null;

        return formes.GroupBy(f => f, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => formes.IndexOf(g.First()))
            .Select(g => g.First())
            .FirstOrDefault();
    }
}
