namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

public static partial class VignetteMatcher {
    /// <summary>Clé stricte d'un n° d'enregistrement : majuscules, sans espaces.</summary>
    private static string NormalizeDe(string? de)
        => new string((de ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Clé aveugle à la forme : lettres et chiffres seulement, les confusions OCR 0/O, 1/I, 5/S, 8/B
    /// ramenées au chiffre.
    /// </summary>
    private static string LooseKey(string? de)
        => new string(NormalizeDe(de).Where(char.IsLetterOrDigit).Select(c => c switch
        {
            'O' => '0', 'I' => '1', 'S' => '5', 'B' => '8', _ => c,
        }).ToArray());

    private static string Digits(string? s) => new string((s ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
}
