using System.Globalization;
using System.Text;

namespace DalvoNo.Infrastructure.Text;

/// <summary>Normalisation du texte saisi.</summary>
public static class TextNormalizer
{
    /// <summary>
    /// <b>Majuscule initiale + accents retirés</b>. "selas vitià" → "Selas vitia".
    /// </summary>
    public static string CapitalizeNoAccents(string? input)
    {
        // Null, empty or whitespace-only input is returned exactly as given, without trimming.
        if (string.IsNullOrWhiteSpace(input))
            return input!;

        var sansAccents = StripDiacritics(input.Trim());
        if (sansAccents.Length == 0)
            return sansAccents;

        var premier = char.ToUpperInvariant(sansAccents[0]);
        // Only the first character is changed; the rest keeps its case, so "jEAN" gives "JEAN".
        return premier + sansAccents[1..];
    }

    /// <summary>Retire les diacritiques en conservant la casse (É → E, è → e).</summary>
    public static string StripDiacritics(string text)
    {
        // FormD splits "é" into "e" plus a combining accent, which the loop then drops.
        var normalise = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalise.Length);
        foreach (var c in normalise)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }

        // Recomposes whatever remains, such as characters that have no separate mark.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
