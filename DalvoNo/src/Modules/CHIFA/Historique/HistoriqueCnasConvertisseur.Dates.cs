/*
 * Turns raw date text from CNAS files or the card chip into a calendar day. The text is trimmed
 * and then matched against a fixed list of exact formats using the invariant culture.
 */
using System;
using System.Globalization;

namespace DalvoNo.Modules.CHIFA.Historique;

public static partial class HistoriqueCnasConvertisseur
{
    /// <summary>
    /// TryParseExact tries these formats in array order, so an eight-digit value is read as
    /// yyyyMMdd before ddMMyyyy.
    /// </summary>
    private static readonly string[] FormatsDate =
        ["dd/MM/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "yyyyMMdd", "ddMMyyyy", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss"];

    /// <summary>Date CNAS ou puce (jour seul) ; null quand elle est vide ou illisible.</summary>
    internal static DateTime? ParseDate(string? brute)
    {
        var propre = brute?.Trim();
        if (string.IsNullOrEmpty(propre))
            return null;
        // DateTimeStyles.None allows no surrounding blanks, which is why the text was trimmed
        // first. .Date drops any time part.
        return DateTime.TryParseExact(propre, FormatsDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.Date
            : null;
    }
}
