using System;
using System.Linq;

namespace DalvoNo.Modules.Clients.Fusion
{
    internal static class NameSimilarity
    {
        /// <summary>Ressemblance des noms (0 = aucune, 1 = identiques), insensible à la casse, aux
        /// accents et à l'ordre Nom/Prénom. Sert uniquement à AVERTIR l'opérateur quand il coche
        /// un client qui n'a presque rien à voir avec le principal — ce n'est jamais bloquant.</summary>
        public static double Ratio(string? a, string? b)
        {
            string na = Normalize(a);
            string nb = Normalize(b);
            // An empty name on either side scores 0, so it is always reported as a mismatch.
            if (na.Length == 0 || nb.Length == 0) return 0;
            if (na == nb) return 1;
            int distance = Levenshtein(na, nb);
            // Distance scaled by the longer string: "ALI BEN" against "ALI BEY" is 1 edit over 7
            // characters, about 0.86.
            return 1.0 - (double)distance / Math.Max(na.Length, nb.Length);
        }

        private static string Normalize(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // NFD + suppression des marques diacritiques : « Guérid » → « Guerid »
            string decomposed = s.Trim().ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) ==
                    System.Globalization.UnicodeCategory.NonSpacingMark) continue;
                // Punctuation and hyphens become separators, so "Ben-Ali" splits into the words
                // "BEN" and "ALI".
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
            // Tri des mots : l'ordre Nom/Prénom ne doit pas jouer.
            var words = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Ordinal sort gives a stable order, so "Nom Prénom" and "Prénom Nom" normalize to the
            // same string.
            Array.Sort(words, StringComparer.Ordinal);
            return string.Join(' ', words);
        }

        private static int Levenshtein(string a, string b)
        {
            // Full (n+1)×(m+1) table; this is fine for names of ordinary length.
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            return d[a.Length, b.Length];
        }
    }
}
