namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Résout un libellé de forme saisi (p. ex. « Comprime(s) ») sur la forme de la
/// nomenclature (« Comprimé(s) »).
/// </summary>
public static partial class FormePosologieCorrespondance
{
    /// <summary>
    /// The result is always an entry from the nomenclature, except when the list is null or empty;
    /// then the input is returned as typed.
    /// </summary>
    public static string? Resoudre(string? forme, IReadOnlyList<string> nomenclature)
    {
        if (string.IsNullOrWhiteSpace(forme)) return null;
        if (nomenclature == null || nomenclature.Count == 0) return forme; // nomenclature pas encore chargée
        // 1) Correspondance exacte, casse ignorée
        var exact = nomenclature.FirstOrDefault(l => string.Equals(l, forme, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        // 2) Repli tolérant sur une clé normalisée
        var cle = Cle(forme);
        // If the normalized key is empty, the input matches nothing, even though it is not blank.
        if (cle.Length == 0) return null;
        // Sorting ordinally makes the pick deterministic when several entries share the same key.
        return nomenclature.OrderBy(l => l, StringComparer.Ordinal).FirstOrDefault(l => Cle(l) == cle);
    }
}
