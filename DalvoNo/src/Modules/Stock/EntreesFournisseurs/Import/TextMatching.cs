namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>Appariement flou tolérant l'OCR.</summary>
public static partial class TextMatching
{
    /// <summary>Les <paramref name="top"/> candidats de distance Levenshtein ≤ max ;
    /// exhaustif (léger dans tous les cas réels).</summary>
    public static List<T> FuzzyTop<T>(IEnumerable<T> source, Func<T, string> selector, string target, int top, int maxDistance)
    {
        string normTarget = Normalize(target);
        if (normTarget.Length == 0)
            return [];

        return source
            .Select(x =>
            {
                string normValue = Normalize(selector(x));
                // The length difference is a lower bound of the distance, so the full computation
                // is skipped when it already exceeds the limit.
                if (Math.Abs(normValue.Length - normTarget.Length) > maxDistance)
                    return (Item: x, D: int.MaxValue);
                return (Item: x, D: Levenshtein(normValue, normTarget));
            })
            .Where(x => x.D <= maxDistance)
            .OrderBy(x => x.D)
            .Take(top)
            .Select(x => x.Item)
            .ToList();
    }

    /// <summary>Match tolérant : l'un des deux termes (normalisés, ponctuation retirée)
    /// contient l'autre, ou distance Levenshtein ≤ <paramref name="maxDistance"/> - couvre les
    /// écarts d'espacement (« bisoprolol » / « bisoprolol tevaclion »), les différences de
    /// forme (« 20 mg » / « 20mg ») et les erreurs d'OCR.</summary>
    public static bool FuzzyMatch(string? candidate, string? query, int maxDistance = 6)
    {
        if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(query))
            return false;
        string normCandidate = Normalize(candidate);
        string normQuery = Normalize(query);

        // Inclusion is accepted before any distance check, so a short query matches any longer
        // name that contains it.
        if (normCandidate.Contains(normQuery) || normQuery.Contains(normCandidate))
            return true;

        return Levenshtein(normCandidate, normQuery) <= maxDistance;
    }

    /// <summary>Les <paramref name="top"/> entrées dont <paramref name="selector"/> matche
    /// <paramref name="target"/> avec une distance Levenshtein ≤ <paramref name="maxDistance"/>,
    /// les plus proches d'abord. L'inclusion d'un terme dans l'autre compte comme distance 0.</summary>
    public static List<T> FuzzyMatchTop<T>(IEnumerable<T> source, Func<T, string> selector, string target, int top, int maxDistance)
    {
        string normTarget = Normalize(target);
        if (normTarget.Length == 0)
            return [];

        return source
            .Select(x =>
            {
                string normValue = Normalize(selector(x));
                // Inclusion = match parfait, quelle que soit la longueur de l'autre.
                int d = normValue.Contains(normTarget) || normTarget.Contains(normValue) ? 0 : Levenshtein(normValue, normTarget);
                return (Item: x, Score: d);
            })
            .Where(x => x.Score <= maxDistance)
            .OrderBy(x => x.Score)
            .Take(top)
            .Select(x => x.Item)
            .ToList();
    }

    /// <summary>Distance de Levenshtein entre deux chaînes (insertion/suppression/substitution).</summary>
    public static int Levenshtein(string a, string b)
    {
        // With one empty string, the distance is the length of the other (all insertions).
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;

        // On garde seulement la ligne courante et la ligne précédente : O(|b|) mémoire.
        int[] prev = new int[b.Length + 1];
        int[] cur = new int[b.Length + 1];

        for (int j = 0; j <= b.Length; j++) prev[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // The three terms are insertion (left), deletion (above) and substitution or match
                // (diagonal).
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }

        // After the last swap, prev holds the final row, so this cell is the full distance.
        return prev[b.Length];
    }
}
