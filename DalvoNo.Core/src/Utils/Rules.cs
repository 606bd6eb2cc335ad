using System.Text.RegularExpressions;

namespace DalvoNo.Core.Utils
{
    /// <summary>
    /// Barcode and price checks for values typed by staff; both return false rather than throw on
    /// null or empty input.
    /// </summary>
    public static class Rules
    {
        #region Code-barres

        /// <summary>Format 1 : L suivi d'au moins 7 chiffres (ex : L1234567)</summary>
        private const string PatternLFirst = @"^L\d{7,}$";

        /// <summary>Format 2 : P suivi d'au moins 6 chiffres (ex : P123456)</summary>
        private const string PatternPFirst = @"^P\d{6,}$";

        /// <summary>Format 3 : 5+ chiffres + L + 3+ chiffres (ex : 12345L123)</summary>
        private const string PatternLMiddle = @"^\d{5,}L\d{3,}$";

        /// <summary>
        /// Pré-compilée une seule fois pour réduire la surcharge.
        /// </summary>
        private static readonly Regex _regexLFirst =
            new Regex(PatternLFirst, RegexOptions.Compiled);

        private static readonly Regex _regexLMiddle =
              new Regex(PatternLMiddle, RegexOptions.Compiled);

        private static readonly Regex _regexPFirst =
                        new Regex(PatternPFirst, RegexOptions.Compiled);

        #endregion code-barres

        /// <summary>
        /// Valide une chaîne de caractères comme un code-barres selon:
        ///     .Min 7 caractères
        ///     .L suivi d'au moins 7 chiffres, ou P suivi d'au moins 6 chiffres,
        ///      ou au moins cinq chiffres suivis par une lettre majuscule L puis au moins trois chiffres
        ///       par exemple `12L123` est incorrecte, mais `12345L123` est valide.
        /// </summary>
        public static bool IsCodeBarre(string input)
        {
            // The length check short-circuits the regexes; every accepted pattern already needs 7+
            // characters, so "L123456" (7 chars, 6 digits) still fails on the L pattern.
            if (string.IsNullOrEmpty(input) || input.Length < 7)
                return false;
            else
                return _regexLFirst.IsMatch(input)
                       || _regexLMiddle.IsMatch(input)
                       || _regexPFirst.IsMatch(input);
        }

        /// <summary>
        /// Accepts any text decimal.TryParse reads under the current culture, so "12,50" and
        /// "12.50" may differ by locale; negatives and zero also pass.
        /// </summary>
        public static bool IsPrix(string prix)
        {
            if(string.IsNullOrEmpty(prix))
                return false;

            // Only parseability is tested; the parsed value is discarded.
            if(decimal.TryParse(prix, out _))

                return true;

            return false;
        }
    }
}
