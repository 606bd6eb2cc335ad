using System.Text.RegularExpressions;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import.Apprentissage;
using DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Rapproche les entités détectées par l'extraction du fichier avec le catalogue
/// interne (fournisseurs / produits), de manière déterministe.
///
/// <para>
/// Ordre des étages :
/// - appris  : choix déjà fait par l'utilisateur (apprentissage).
/// - EXACT   : identifiant déjà connu (ProduitId, FournisseurId).
/// - nom     : correspondance exacte sur nom normalisé.
/// - flou    : distance de Levenshtein bornée.
/// - marque + dosage (produits uniquement).
/// - ambigu  : plusieurs candidats proches → l'humain choisit.
/// - sinon   : non résolu → saisie manuelle.
/// </para>
/// </summary>
public static class InvoiceMatcher
{
    /// <summary>Distance d'édition maximale pour considérer un nom comme « proche ».</summary>
    public const int FuzzyMaxDistance = 3;

    /// <summary>Nombre maximum de candidats proposés quand un rapprochement est ambigu.</summary>
    public const int FuzzyTopN = 5;

    /// <summary>
    /// Rapproche un résultat d'extraction avec les référentiels. Pure et sans I/O :
    /// les listes doivent déjà avoir été chargées par l'appelant.
    /// </summary>
    public static MatchedInvoice Match(
        InvoiceParseResult parsed,
        IReadOnlyList<FournisseurLite> fournisseurs,
        IReadOnlyList<ProduitLite> produits)
        => Match(parsed, fournisseurs, produits, index: null);

    /// <summary>
    /// Variante interne qui accepte un index produit pré-calculé ; sans index, il est
    /// construit paresseusement à partir des produits.
    /// </summary>
    internal static MatchedInvoice Match(
        InvoiceParseResult parsed,
        IReadOnlyList<FournisseurLite> fournisseurs,
        IReadOnlyList<ProduitLite> produits,
        ProduitTokenIndex? index,
        ApprentissageFacture? appris = null)
    {
        // The learned-choice store is defaulted before the argument checks, so a null one behaves
        // as an empty store and never throws.
        appris ??= ApprentissageFacture.Vide;
        ArgumentNullException.ThrowIfNull(parsed);
        ArgumentNullException.ThrowIfNull(fournisseurs);
        ArgumentNullException.ThrowIfNull(produits);

        // ToDictionary throws on a duplicate Id, so each supplier and product Id must be unique in
        // the lists passed in.
        var fournisseurById = fournisseurs.ToDictionary(f => f.Id);
        // A lookup rather than a dictionary keeps homonyms after normalisation; two entries under
        // one key make the name stage Ambiguous instead of picking one.
        var fournisseurByNorm = fournisseurs
            .Where(f => !string.IsNullOrWhiteSpace(f.Nom))
            .ToLookup(f => TextMatching.Normalize(f.Nom));

        var produitById = produits.ToDictionary(p => p.Id);
        var produitByNorm = produits
            .Where(p => !string.IsNullOrWhiteSpace(p.NomCommercial))
            .ToLookup(p => TextMatching.Normalize(p.NomCommercial));

        // Le fournisseur est résolu d'abord : il conditionne l'apprentissage produit.
        var fournisseurResult = MatchFournisseur(parsed, fournisseurById, fournisseurByNorm, fournisseurs, appris);

        // The token index is built only if some line reaches the brand plus dosage stage, and then
        // at most once for the whole invoice.
        var indexParesseux = new Lazy<ProduitTokenIndex>(() => index ?? ProduitTokenIndex.Build(produits));

        // Every line is matched against the same resolved supplier, so a supplier that stays
        // Ambiguous or Unmatched disables learned product choices for all lines.
        var lignes = parsed.LigneEntrees
            .Select(l => MatchLine(l, produitById, produitByNorm, produits, indexParesseux, fournisseurResult.Resolved, appris))
            .ToList();

        return new MatchedInvoice { Source = parsed, Fournisseur = fournisseurResult, Lines = lignes };
    }

    /// <summary>
    /// Résout ce qui se tranche sans IA : le fournisseur (apprentissage, ou nom normalisé
    /// unique) et, par ligne, les produits résolus par apprentissage ou par
    /// <em>nom commercial exact unique</em>. Volontairement sans flou ni ambiguïté :
    /// ce qui ne se tranche pas ainsi reste non résolu. Pure, sans I/O.
    /// </summary>
    public static ResolutionSansIA ResoudreSansIA(
        InvoiceParseResult parsed,
        IReadOnlyList<FournisseurLite> fournisseurs,
        IReadOnlyList<ProduitLite> produits,
        ApprentissageFacture? appris = null)
    {
        ArgumentNullException.ThrowIfNull(parsed);
        ArgumentNullException.ThrowIfNull(fournisseurs);
        ArgumentNullException.ThrowIfNull(produits);
        appris ??= ApprentissageFacture.Vide;

        FournisseurLite? fournisseur = null;
        // A learned Id that no longer exists in the list leaves the supplier null and falls
        // through to the name search.
        if (appris.Fournisseur(parsed.Fournisseur?.Nom) is { } idAppris)
            fournisseur = fournisseurs.FirstOrDefault(f => f.Id == idAppris);
        if (fournisseur is null && !string.IsNullOrWhiteSpace(parsed.Fournisseur?.Nom))
        {
            var norm = TextMatching.Normalize(parsed.Fournisseur.Nom);
            // Take(2) is enough to tell a unique match from an ambiguous one; with two or more
            // equal names the supplier stays unresolved.
            var nomMatches = fournisseurs
                .Where(f => !string.IsNullOrWhiteSpace(f.Nom) && TextMatching.Normalize(f.Nom) == norm)
                .Take(2).ToList();
            if (nomMatches.Count == 1) fournisseur = nomMatches[0];
        }

        var produitById = produits.ToDictionary(p => p.Id);

        var produitParNom = produits
            .Where(p => !string.IsNullOrWhiteSpace(p.NomCommercial))
            .ToLookup(p => TextMatching.Normalize(p.NomCommercial));

        // Keys are line positions in parsed.LigneEntrees; an absent key means the line was left
        // for a later stage.
        var produitsRes = new Dictionary<int, ProduitLite>();
        for (var i = 0; i < parsed.LigneEntrees.Count; i++)
        {
            var nom = parsed.LigneEntrees[i].NomCommercial;
            if (string.IsNullOrWhiteSpace(nom)) continue;

            // Learned product choices are keyed by supplier, so without a resolved supplier this
            // step is skipped even if a choice exists.
            if (fournisseur is not null && appris.Produit(fournisseur.Id, nom) is { } idProduitAppris && produitById.TryGetValue(idProduitAppris, out var pAppris))
            {
                produitsRes[i] = pAppris;
                continue;
            }

            var norm = TextMatching.Normalize(nom);
            // Indexing an ILookup with an absent key yields an empty sequence, so an unknown name
            // just leaves the line unresolved.
            var matches = produitParNom[norm].Take(2).ToList();
            if (matches.Count == 1)
                produitsRes[i] = matches[0];
        }

        return new ResolutionSansIA(produitsRes, fournisseur);
    }

    /// <summary>Résolution déterministe partielle — ce que <see cref="ResoudreSansIA"/> tranche seul.</summary>
    public sealed record ResolutionSansIA(
        IReadOnlyDictionary<int, ProduitLite> Produits,
        FournisseurLite? Fournisseur);

    // ---------- Fournisseur ----------

    private static FournisseurMatch MatchFournisseur(
        InvoiceParseResult parsed,
        Dictionary<Guid, FournisseurLite> byId,
        ILookup<string, FournisseurLite> byNorm,
        IReadOnlyList<FournisseurLite> all,
        ApprentissageFacture appris)
    {
        // Apprentissage d'abord : l'utilisateur a déjà tranché le nom extrait en ce
        // fournisseur → ce choix prime sur toute déduction.
        if (appris.Fournisseur(parsed.Fournisseur?.Nom) is { } idAppris && byId.TryGetValue(idAppris, out var fournisseurAppris))
            return new FournisseurMatch { Resolved = fournisseurAppris, Status = MatchStatus.Matched, ParApprentissage = true };

        // EXACT : l'extraction a déjà deviné un FournisseurId connu.
        if (Guid.TryParse(parsed.FournisseurId, out var id) && byId.TryGetValue(id, out var exact))
            return new FournisseurMatch { Resolved = exact, Status = MatchStatus.Matched };

        // The name stages only run when neither a learned choice nor a known extracted Id resolved
        // the supplier.
        var nom = parsed.Fournisseur?.Nom;
        if (string.IsNullOrWhiteSpace(nom))
            return new FournisseurMatch { Status = MatchStatus.Unmatched };

        // NOM exact normalisé.
        var exactName = byNorm[TextMatching.Normalize(nom)].ToList();
        // A single exact normalised name wins before any fuzzy search, so an exact homonym pair is
        // never broken up by edit distance.
        if (exactName.Count == 1)
            return new FournisseurMatch { Resolved = exactName[0], Status = MatchStatus.Matched };
        if (exactName.Count > 1)
            return new FournisseurMatch { Status = MatchStatus.Ambiguous, Candidates = exactName };

        // FLOU : plusieurs candidats proches → on laisse l'humain trancher.
        var fuzzy = TextMatching.FuzzyTop(all, f => f.Nom, nom, FuzzyTopN, FuzzyMaxDistance);
        // Only one supplier within distance 3 is taken as a match; two or more are handed to the
        // user, capped at FuzzyTopN.
        if (fuzzy.Count == 1)
            return new FournisseurMatch { Resolved = fuzzy[0], Status = MatchStatus.Matched };
        if (fuzzy.Count > 1)
            return new FournisseurMatch { Status = MatchStatus.Ambiguous, Candidates = fuzzy };

        return new FournisseurMatch { Status = MatchStatus.Unmatched };
    }

    // ---------- Produit ----------

    private static LigneMatch MatchLine(
        LigneItemDraft draft,
        Dictionary<Guid, ProduitLite> byId,
        ILookup<string, ProduitLite> byNorm,
        IReadOnlyList<ProduitLite> all,
        Lazy<ProduitTokenIndex> index,
        FournisseurLite? fournisseur,
        ApprentissageFacture appris)
    {
        // Apprentissage : ce (libellé facture → produit), appris pour CE fournisseur,
        // prime sur toute déduction ci-dessous.
        if (fournisseur is not null
            && appris.Produit(fournisseur.Id, draft.NomCommercial) is { } idProduitAppris
            && byId.TryGetValue(idProduitAppris, out var produitAppris))
        {
            // ParApprentissage marks that the line was resolved from a past user choice and not by
            // deduction.
            return new LigneMatch { Source = draft, Resolved = produitAppris, Status = MatchStatus.Matched, ParApprentissage = true };
        }

        // EXACT : ProduitId déjà deviné par l'extraction.
        if (Guid.TryParse(draft.ProduitId, out var id) && byId.TryGetValue(id, out var exact))
            return new LigneMatch { Source = draft, Resolved = exact, Status = MatchStatus.Matched };

        // A line without a name can only be resolved by learning or an extracted Id; every later
        // stage needs text.
        if (string.IsNullOrWhiteSpace(draft.NomCommercial))
            return new LigneMatch { Source = draft, Status = MatchStatus.Unmatched };

        // NOM commercial exact normalisé.
        var exactName = byNorm[TextMatching.Normalize(draft.NomCommercial)].ToList();
        if (exactName.Count == 1)
            return new LigneMatch { Source = draft, Resolved = exactName[0], Status = MatchStatus.Matched };
        if (exactName.Count > 1)
            return new LigneMatch { Source = draft, Status = MatchStatus.Ambiguous, Candidates = exactName };

        // FLOU : l'OCR lit souvent le nom un peu faux → Levenshtein sur les libellés normalisés.
        var fuzzy = TextMatching.FuzzyTop(all, p => p.NomCommercial, draft.NomCommercial, FuzzyTopN, FuzzyMaxDistance);
        // The brand plus dosage stage runs only when the fuzzy search returns nothing, so any
        // fuzzy candidate takes priority.
        if (fuzzy.Count == 1)
            return new LigneMatch { Source = draft, Resolved = fuzzy[0], Status = MatchStatus.Matched };
        if (fuzzy.Count > 1)
            return new LigneMatch { Source = draft, Status = MatchStatus.Ambiguous, Candidates = fuzzy };

        // MARQUE + DOSAGE.
        if (MatchParMarqueEtDosage(draft, index.Value) is { } parMarque)
            return parMarque;

        return new LigneMatch { Source = draft, Status = MatchStatus.Unmatched };
    }

    /// <summary>
    /// Étage de rapprochement entre le flou et la saisie manuelle : le libellé facture
    /// garde la <strong>marque</strong> et le <strong>dosage</strong> du produit.
    ///
    /// <list type="bullet">
    ///   <item>les candidats partagent un jeton avec la marque du libellé facture ;</item>
    ///   <item>chaque dosage du libellé réduit le jeu de candidats, sauf s'il n'en
    ///         retient aucun ;</item>
    ///   <item>un candidat unique, retenu par au moins un dosage et de même marque,
    ///         est résolu ; sinon les candidats sont proposés à l'humain, classés par
    ///         concordance de jetons.</item>
    /// </list>
    ///
    /// Consulte l'index en lecture seule et ne construit rien : c'est l'appelant qui
    /// bâtit l'index (paresseusement).
    /// </summary>
    internal static LigneMatch? MatchParMarqueEtDosage(LigneItemDraft draft, ProduitTokenIndex index)
    {
        // No brand token means no resolution by this stage; null tells the caller to fall back to
        // Unmatched.
        var marque = Marque(draft.NomCommercial);
        if (marque is null) return null;

        var candidats = index.SharingAnyToken(marque);
        if (candidats.Count == 0) return null;

        var aDosage = false;
        // Distinct stops the same dosage key from narrowing twice; the keys are applied in turn,
        // each narrowing the previous set.
        foreach (var cle in ClesDosage(draft.NomCommercial).Distinct())
        {
            var reduit = candidats.Where(c => ClesDosage(c.NomCommercial).Contains(cle)).ToList();
            // Skipping a dosage that no candidate carries keeps an OCR misread from emptying the
            // set.
            if (reduit.Count == 0) continue; // ce dosage n'est porté par aucun candidat
            candidats = reduit;
            aDosage = true;
        }

        // A lone candidate is only resolved if a dosage actually narrowed the set and its own
        // first token equals the brand, not merely shares a token.
        if (candidats.Count == 1 && aDosage && Marque(candidats[0].NomCommercial) == marque)
            return new LigneMatch { Source = draft, Resolved = candidats[0], Status = MatchStatus.Matched };

        // L'humain tranche : les candidats qui partagent le plus de jetons avec le
        // libellé facture viennent en tête.
        var mots = ProduitTokenIndex.TokenizeWithPairs(draft.NomCommercial)
            .ToHashSet(StringComparer.Ordinal);

        // Concordance counts shared tokens and token pairs; ties fall back to ordinal name order
        // so the list is stable between runs.
        int Concordance(ProduitLite prod)
            => ProduitTokenIndex.TokenizeWithPairs(prod.NomCommercial).Count(mots.Contains);

        return new LigneMatch
        {
            Source = draft,
            Status = MatchStatus.Ambiguous,
            Candidates = candidats
                .OrderByDescending(Concordance)
                .ThenBy(p => p.NomCommercial, StringComparer.Ordinal)
                .Take(FuzzyTopN)
                .ToList(),
        };
    }

    /// <summary>
    /// Marque du produit = son <em>premier jeton</em>, s'il contient une lettre.
    /// Null pour un libellé qui ne commence pas par un nom (pansement « 25CX20 »,
    /// code d'article nu).
    /// </summary>
    internal static string? Marque(string libelle)
        => ProduitTokenIndex.Tokenize(libelle ?? string.Empty)
            .Take(1).FirstOrDefault(m => m.Any(char.IsAsciiLetter));

    /// <summary>Fraction nue (« 0,025 ») non suivie d'une unité ni d'un « % ».</summary>
    private static readonly Regex FractionNue = new(
        @"(?<![\d.,])0[.,]\d+(?![\d.,]|\s*(?:(?:MCG|MG|UG|GR|ML|UI|IU|G)(?![A-Z])|%))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Clés de dosage normalisées pour le matching marque+dosage. Délègue à
    /// <see cref="VignetteMatcher.DosageKeysIn"/> et ajoute la <strong>fraction nue</strong>
    /// notée en pourcentage : « FLUOXETINE 0,020 » vaut « 2% », « ALFUZOSINE 0,025 »
    /// vaut « 2.5% ».
    /// </summary>
    internal static HashSet<string> ClesDosage(string libelle)
    {
        var cles = new HashSet<string>(VignetteMatcher.DosageKeysIn(libelle), StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(libelle)) return cles;

        // The regex looks for upper-case units, so the text is upper-cased invariantly before
        // matching.
        var texte = libelle.ToUpperInvariant();
        foreach (Match m in FractionNue.Matches(texte))
        {
            // Only values strictly between 0 and 1 become percentages; 0,020 gives 2% and 0,025
            // gives 2.5%.
            if (!decimal.TryParse(m.Value.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v)
                || v <= 0m || v >= 1m) continue;

            // Fraction → pourcentage (0,025 → « 2.5% »).
            cles.Add((v * 100m).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "%");
        }

        return cles;
    }
}
