/*
 * Resolves each parsed label line to one product from a product snapshot, or to a candidate list
 * when the code cannot decide. Match builds every lookup and the token index once into a
 * MatchContext, then runs MatchLine per line. MatchLine tries signals in a fixed order:
 * registration number, barcode, product id, exact designation, then brand-restricted fuzzy
 * scoring. The first signal that finds anything decides the outcome. Multiple hits are narrowed by
 * dosage and pack size parsed from free text, with dosages canonicalized to MG, ML, UI or %.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

public static partial class VignetteMatcher {
    /// <summary>
    /// Caps the candidate lists returned for barcode and designation ambiguities;
    /// registration-number ambiguities are not capped.
    /// </summary>
    public const int TopN = 5;

    /// <summary>Ranked results are kept while they reach at least this share of the best score.</summary>
    private const double KeepScoreFraction = 0.15;

    /// <summary>The best candidate must outscore the runner-up by this factor to be bound automatically.</summary>
    private const double DominanceRatio = 1.5;

    /// <summary>
    /// Products and labels whose Digits result is shorter than this are neither indexed nor looked
    /// up by barcode.
    /// </summary>
    private const int MinBarcodeDigits = 8;

    /// <summary>
    /// The negative lookahead stops a unit from matching the start of a longer word, so "5 GEL"
    /// yields no G dosage while "500MG" and "1,5 G" match.
    /// </summary>
    private static readonly Regex DosagePattern = new(
        @"(?<val>\d+(?:[.,]\d+)?)\s*(?<unit>MCG|MG|UG|GR|ML|UI|IU|G|%)(?![A-Z0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static MatchedVignettes Match(VignetteParseResult parsed, IReadOnlyList<ProduitLite> produits) {
        ArgumentNullException.ThrowIfNull(parsed);
        ArgumentNullException.ThrowIfNull(produits);

        // ToDictionary throws ArgumentException if two products share an Id.
        var ById = produits.ToDictionary(p => p.Id);
        // Products without a registration number are left out. Indexing an ILookup with an absent
        // key returns an empty sequence rather than throwing.
        var ByDe = produits.Where(p => !string.IsNullOrWhiteSpace(p.NumeroEnregistrement))
            .ToLookup(p => NormalizeDe(p.NumeroEnregistrement));
        var ByDeLoose = produits.Where(p => !string.IsNullOrWhiteSpace(p.NumeroEnregistrement))
            .ToLookup(p => LooseKey(p.NumeroEnregistrement));
        var ByCodeBarre = produits.Where(p => Digits(p.CodeBarre).Length >= MinBarcodeDigits)
            .ToLookup(p => Digits(p.CodeBarre));
        var ByNorm = produits.Where(p => !string.IsNullOrWhiteSpace(p.NomCommercial))
            .ToLookup(p => TextMatching.Normalize(p.NomCommercial));
        var index = ProduitTokenIndex.Build(produits);

        var ctx = new MatchContext(ById, ByDe, ByDeLoose, ByCodeBarre, ByNorm, index);

        // Lines keep the order of parsed.LigneEntrees.
        var result = new MatchedVignettes {
            Source = parsed,
            Lines = parsed.LigneEntrees.Select(l => MatchLine(l, ctx)).ToList()
        };
        PrintDiagnostics(result, produits);
        return result;
    }

    /// <summary>Per-snapshot structures, built once per Match call.</summary>
    private sealed record MatchContext(
        Dictionary<Guid, ProduitLite> ById,
        ILookup<string, ProduitLite> ByDe,
        ILookup<string, ProduitLite> ByDeLoose,
        ILookup<string, ProduitLite> ByCodeBarre,
        ILookup<string, ProduitLite> ByNorm,
        ProduitTokenIndex Index);

    private static VignetteLineMatch MatchLine(LigneVignetteDraft draft, MatchContext ctx) {
        // Signal 1 — numero d'enregistrement (strict, then shape-blind).
        if (!string.IsNullOrWhiteSpace(draft.NumeroEnregistrement)) {
            var byDe = ctx.ByDe[NormalizeDe(draft.NumeroEnregistrement)].ToList();
            // The shape-blind key is consulted only when the strict key finds nothing.
            if (byDe.Count == 0) byDe = ctx.ByDeLoose[LooseKey(draft.NumeroEnregistrement)].ToList();
            if (byDe.Count == 1) return Matched(draft, byDe[0], MatchedBy.NumeroEnregistrement);
            // NarrowByAttributes never empties a non-empty list, so several survivors come back as
            // an uncapped Ambiguous result.
            if (byDe.Count > 1) {
                var narrowed = NarrowByAttributes(draft, byDe);
                return narrowed.Count == 1
                    ? Matched(draft, narrowed[0], MatchedBy.NumeroEnregistrement)
                    : Ambiguous(draft, narrowed, MatchedBy.NumeroEnregistrement);
            }
            // Zero hits: fall through to the next signal.
        }

        // Signal 2 — barcode.
        var digits = Digits(draft.CodeBarre);
        // When the barcode finds no product, control falls through to the product-id signal.
        if (digits.Length >= MinBarcodeDigits) {
            var byCode = ctx.ByCodeBarre[digits].ToList();
            if (byCode.Count == 1) return Matched(draft, byCode[0], MatchedBy.CodeBarre);
            if (byCode.Count > 1)
                return Ambiguous(draft, byCode.Take(TopN).ToList(), MatchedBy.CodeBarre);
        }

        // Signal 3 — produit id.
        if (Guid.TryParse(draft.ProduitId, out var produitId) && ctx.ById.TryGetValue(produitId, out var byId))
            return Matched(draft, byId, MatchedBy.ProduitId);

        // Signals 4 & 5 — designation.
        var designation = draft.DesignationComplete;
        if (!string.IsNullOrWhiteSpace(designation)) {
            // Exact normalized designation maps to exactly one product.
            var exact = ctx.ByNorm[TextMatching.Normalize(designation)].ToList();
            // Two or more exact designation hits do not return here; they fall through to fuzzy
            // scoring.
            if (exact.Count == 1) return Matched(draft, exact[0], MatchedBy.Designation);

            // Fuzzy search restricted to products related to the label's brand.
            var eligible = BrandCandidates(draft, ctx);
            // With no brand-related products the line ends Unmatched, even though a designation
            // exists.
            if (eligible.Count > 0) {
                var eligibleIds = eligible.Select(p => p.Id).ToHashSet();
                // The designation ranking is trimmed by relative score first, then restricted to
                // the brand-eligible products.
                var ranked = TrimByScore(ctx.Index.Score(designation))
                    .Where(r => eligibleIds.Contains(r.Produit.Id)).ToList();
                // When no ranked product survives, the whole brand set is narrowed instead. ranked
                // then stays empty, so IsDominant cannot succeed and more than one survivor means
                // Ambiguous.
                var pool = ranked.Count > 0 ? ranked.Select(r => r.Produit).ToList() : eligible;

                var narrowed = NarrowByAttributes(draft, pool);
                if (narrowed.Count == 1) return Matched(draft, narrowed[0], MatchedBy.Designation);
                // Filtering keeps pool order, so narrowed[0] is the earliest-ranked survivor. It
                // is bound only if it also clearly outscores the others and contains every label
                // word.
                if (narrowed.Count > 1 && IsDominant(ranked, narrowed) && CoversLabelWords(draft, narrowed[0]))
                    return Matched(draft, narrowed[0], MatchedBy.Designation);
                return Ambiguous(draft, narrowed.Take(TopN).ToList(), MatchedBy.Designation);
            }
        }

        // Reached when every signal found nothing or the line carried no usable data.
        return new VignetteLineMatch { Source = draft, Status = MatchStatus.Unmatched };
    }

    private static VignetteLineMatch Matched(LigneVignetteDraft draft, ProduitLite produit, MatchedBy by) =>
        new() { Source = draft, Resolved = produit, Status = MatchStatus.Matched, MatchedBy = by };

    private static VignetteLineMatch Ambiguous(
            LigneVignetteDraft draft, List<ProduitLite> candidates, MatchedBy by) =>
        new() { Source = draft, Status = MatchStatus.Ambiguous, Candidates = candidates, MatchedBy = by };

    /// <summary>
    /// Products related to the label's brand name (or its DCI when no name is given): the scored
    /// token matches, falling back to products sharing any token.
    /// </summary>
    private static List<ProduitLite> BrandCandidates(LigneVignetteDraft draft, MatchContext ctx) {
        // The commercial name is preferred; the DCI is used only when the name is blank.
        var label = string.IsNullOrWhiteSpace(draft.NomCommercial) ? draft.Dci : draft.NomCommercial;
        if (string.IsNullOrWhiteSpace(label)) return [];
        var scored = ctx.Index.Score(label);
        // The looser shared-token search runs only when scoring returns nothing.
        return scored.Count > 0 ? scored.Select(s => s.Produit).ToList() : ctx.Index.SharingAnyToken(label);
    }

    /// <summary>Narrows candidates by dosage and pack size found in the product's fields.</summary>
    private static List<ProduitLite> NarrowByAttributes(LigneVignetteDraft draft, List<ProduitLite> candidates) {
        // Dosage filtering runs before pack filtering, and each filter replaces the list only when
        // it keeps something. For example, with a label of 500 MG and candidates named "X 500MG"
        // and "X 1G", only the first survives.
        if (candidates.Count <= 1) return candidates;

        if (DosageKey(draft.Dosage) is { } dosage) {
            var byDosage = candidates.Where(c => CandidateDosages(c).Contains(dosage)).ToList();
            if (byDosage.Count > 0) candidates = byDosage;
            if (candidates.Count == 1) return candidates;
        }

        if (PackSize(draft.Conditionnement) is { } pack) {
            var byPack = candidates.Where(c => CandidatePacks(c).Contains(pack)).ToList();
            if (byPack.Count > 0) candidates = byPack;
        }

        return candidates;
    }

    private static HashSet<string> CandidateDosages(ProduitLite p) {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Only the first dosage in the Dosage field counts, but every dosage in the name is added.
        if (DosageKey(p.Dosage) is { } d) keys.Add(d);
        keys.UnionWith(DosageKeysIn(p.NomCommercial));
        return keys;
    }

    private static HashSet<int> CandidatePacks(ProduitLite p) {
        var sizes = new HashSet<int>();
        if (PackSize(p.Conditionnement) is { } inCond) sizes.Add(inCond);
        if (PackSize(p.NomCommercial) is { } inName) sizes.Add(inName);
        return sizes;
    }

    /// <summary>
    /// Dosage found in free text (e.g. <c>100 MG</c>, <c>500MG</c>, <c>1,5 G</c>),
    /// canonicalized to an invariant-culture key; null when absent.
    /// </summary>
    public static string? DosageKey(string? text) => DosageKeysIn(text).FirstOrDefault();

    public static IEnumerable<string> DosageKeysIn(string? text) {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        // Diacritics are stripped and text uppercased before matching, so the captured unit is
        // always uppercase for CanonicalDosage.
        foreach (Match m in DosagePattern.Matches(ProduitTokenIndex.RemoveDiacritics(text).ToUpperInvariant())) {
            if (!decimal.TryParse(m.Groups["val"].Value.Replace(',', '.'),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) continue;
            if (CanonicalDosage(value, m.Groups["unit"].Value) is { } key) yield return key;
        }
    }

    /// <summary>
    /// Mass units are converted to milligrams. "1,5 G" gives 1.5 × 1000, which is "1500MG", and
    /// "250 MCG" gives 0.25, which is "0.25MG". Uppercase units are expected; anything else yields
    /// null.
    /// </summary>
    internal static string? CanonicalDosage(decimal value, string unit) => unit switch {
        "MG" => FormatAmount(value) + "MG",
        "GR" or "G" => FormatAmount(value * 1000m) + "MG",
        "UG" or "MCG" => FormatAmount(value / 1000m) + "MG",
        "ML" => FormatAmount(value) + "ML",
        "UI" or "IU" => FormatAmount(value) + "UI",
        "%" => FormatAmount(value) + "%",
        _ => null
    };

    /// <summary>
    /// Trailing zeros are dropped and the value is rounded to four decimals, so 1500.0 gives
    /// "1500", and "0.5 G" and "500 MG" share the key "500MG".
    /// </summary>
    internal static string FormatAmount(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Tokens are compared exactly against these words.
    /// </summary>
    private static readonly HashSet<string> QuantityWords = ["B", "BT", "BTE", "BOITE", "BOITES"];

    /// <summary>Unit count of a pack ("B/30", "Boite de 20 comprimés"); null when none is found.</summary>
    public static int? PackSize(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var tokens = ProduitTokenIndex.Tokenize(text);
        // The first quantity word followed by a positive integer, optionally after DE, wins. For
        // tokens BOITE, DE, 20 the result is 20. A zero or non-numeric follower just continues the
        // scan.
        for (var i = 0; i < tokens.Count; i++) {
            if (!QuantityWords.Contains(tokens[i])) continue;
            var j = i + 1;
            if (j < tokens.Count && tokens[j] == "DE") j++;
            if (j < tokens.Count && int.TryParse(tokens[j], out var count) && count > 0) return count;
        }
        return null;
    }

    /// <summary>
    /// Score trimming: keep ranked candidates from the best score downward while each
    /// reaches at least <see cref="KeepScoreFraction"/> of the best score.
    /// </summary>
    private static List<(ProduitLite Produit, double Score)> TrimByScore(
            List<(ProduitLite Produit, double Score)> ranked) {
        if (ranked.Count == 0) return ranked;
        // The loop stops at the first score below the floor, which assumes descending order. With
        // scores 10, 4, 1.4, 2 the floor is 1.5, so only 10 and 4 are kept.
        var floor = ranked[0].Score * KeepScoreFraction;
        var kept = new List<(ProduitLite Produit, double Score)>();
        foreach (var r in ranked) {
            if (r.Score < floor) break;
            kept.Add(r);
        }
        return kept;
    }

    /// <summary>
    /// True when the top-scoring narrowed candidate clearly beats every other narrowed candidate:
    /// its raw score is at least <see cref="DominanceRatio"/> times the next-best narrowed score.
    /// </summary>
    private static bool IsDominant(
            List<(ProduitLite Produit, double Score)> ranked, List<ProduitLite> narrowed) {
        // Narrowed candidates absent from the ranking score 0.
        var scores = ranked.ToDictionary(r => r.Produit.Id, r => r.Score);
        var narrowedScores = narrowed
            .Select(p => scores.TryGetValue(p.Id, out var s) ? s : 0d)
            .OrderByDescending(s => s)
            .ToList();
        // Fewer than two candidates, or a zero runner-up, is never dominant. Scores 6 and 4 pass
        // because 6 ≥ 4 × 1.5, but 6 and 4.5 fail because 6 < 6.75.
        return narrowedScores.Count >= 2
               && narrowedScores[1] > 0
               && narrowedScores[0] >= narrowedScores[1] * DominanceRatio;
    }

    /// <summary>
    /// True when every label token (including two-token combinations) appears among the
    /// candidate's name tokens.
    /// </summary>
    private static bool CoversLabelWords(LigneVignetteDraft draft, ProduitLite candidate) {
        var labelWords = ProduitTokenIndex.TokenizeWithPairs(draft.NomCommercial).ToHashSet(StringComparer.Ordinal);
        // A label without a commercial name never counts as covered, which blocks automatic
        // binding.
        if (labelWords.Count == 0) return false;
        var candidateWords = ProduitTokenIndex.TokenizeWithPairs(candidate.NomCommercial)
            .ToHashSet(StringComparer.Ordinal);
        // The candidate may have extra words, but every label token and token pair must appear in
        // it.
        return labelWords.All(candidateWords.Contains);
    }

    private static void PrintDiagnostics(MatchedVignettes result, IReadOnlyList<ProduitLite> produits) {
    }
}
