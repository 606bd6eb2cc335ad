using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// A Fournisseur reduced to the fields needed for invoice matching.
/// </summary>
public sealed record FournisseurLite(Guid Id, string Nom, int DelaiEcheanceJours = 0);

/// <summary>
/// A Produit reduced to the fields needed for invoice line matching.
/// </summary>
public sealed record ProduitLite(
    Guid   Id,
    string NomCommercial,
    string? NumeroEnregistrement = null,
    string? CodeBarre            = null,
    string? Dosage               = null,
    string? Conditionnement      = null,
    bool    EstMedicament        = false,
    bool    EstParapharmacie     = false);

/// <summary>
/// Result of <see cref="CatalogNarrower.Narrow"/> — the per-scan capped
/// candidate lists.
/// </summary>
public sealed record NarrowedCatalogs(
    List<FournisseurLite> Fournisseurs,
    List<ProduitLite>     Produits);

/// <summary>
/// Pre-trims the offline catalogue down to a short candidate list for a
/// scanned invoice.
///
/// Strategy:
///   • Fournisseurs : if the catalogue is small (≤ <see cref="FournisseurInlineThreshold"/>)
///     we send everything; otherwise pre-rank by fuzzy score against the
///     extracted header Nom and keep the top N.
///   • Produits     : for each row of the invoice we score candidates by the
///     product token index and keep only those clearing a noise floor
///     relative to that row's best score, capped per line.
/// </summary>
public static class CatalogNarrower
{
    /// <summary>Catalogues with this many fournisseurs or fewer are sent in full.</summary>
    public const int FournisseurInlineThreshold = 80;

    /// <summary>Maximum number of fournisseurs kept by the fuzzy match.</summary>
    public const int FournisseurTopN = 10;

    /// <summary>Soft upper bound for the per-line produit candidate count. Only
    /// reached when every candidate's score stays pretty close to the top —
    /// i.e. the catalogue really does have that many equally-plausible matches.</summary>
    public const int ProduitTopNPerLine = 10;

    /// <summary>
    /// Drop produits whose score is below this fraction of the line's top
    /// scorer.
    /// </summary>
    private const double KeepScoreFraction = 0.15;

    public static NarrowedCatalogs Narrow(
        InvoiceParseResult extracted,
        IReadOnlyList<FournisseurLite> allFournisseurs,
        IReadOnlyList<ProduitLite> allProduits)
    {
        ArgumentNullException.ThrowIfNull(allProduits);
        return Narrow(extracted, allFournisseurs, allProduits, ProduitTokenIndex.Build(allProduits));
    }

    /// <summary>
    /// Same as <see cref="Narrow(InvoiceParseResult, IReadOnlyList{FournisseurLite},
    /// IReadOnlyList{ProduitLite})"/> but takes a pre-built index.
    /// </summary>
    internal static NarrowedCatalogs Narrow(
        InvoiceParseResult extracted,
        IReadOnlyList<FournisseurLite> allFournisseurs,
        IReadOnlyList<ProduitLite> allProduits,
        ProduitTokenIndex index)
    {
        ArgumentNullException.ThrowIfNull(extracted);
        ArgumentNullException.ThrowIfNull(allFournisseurs);
        ArgumentNullException.ThrowIfNull(allProduits);
        ArgumentNullException.ThrowIfNull(index);

        var fournisseurs = NarrowFournisseurs(extracted, allFournisseurs);
        var produits     = NarrowProduits(extracted, allProduits, index);
        return new NarrowedCatalogs(fournisseurs, produits);
    }

    private static List<FournisseurLite> NarrowFournisseurs(
        InvoiceParseResult extracted,
        IReadOnlyList<FournisseurLite> all)
    {
        // With 80 or fewer fournisseurs nothing is ranked, so an empty or missing header Nom still
        // yields the whole list.
        if (all.Count <= FournisseurInlineThreshold)
            return all.ToList();

        var supplierNom = extracted.Fournisseur?.Nom;
        // A large catalogue with no extracted supplier name gives an empty list rather than an
        // arbitrary subset.
        if (string.IsNullOrWhiteSpace(supplierNom))
            return new List<FournisseurLite>();

        return TextMatching.FuzzyMatchTop(
            all,
            f => f.Nom,
            supplierNom!,
            FournisseurTopN,
            FournisseurMaxDistance);
    }

    /// <summary>Maximum edit distance for the supplier-name fuzzy match.</summary>
    public const int FournisseurMaxDistance = 6;

    private static List<ProduitLite> NarrowProduits(
        InvoiceParseResult extracted,
        IReadOnlyList<ProduitLite> all,
        ProduitTokenIndex index)
    {
        // A produit matched by several invoice lines is added once, at the position of the first
        // line that found it.
        var seen = new HashSet<Guid>();
        var result = new List<ProduitLite>();

        foreach (var line in extracted.LigneEntrees)
        {
            // Lines without an extracted commercial name have nothing to
            // search on. Skip.
            if (string.IsNullOrWhiteSpace(line.NomCommercial))
                continue;

            // Each line is trimmed on its own scores, so one line with strong matches never cuts
            // another line's weaker candidates.
            var ranked = TrimByScore(index.Score(line.NomCommercial!), ProduitTopNPerLine);

            // Scores are dropped here, and the result keeps invoice line order followed by score
            // order within each line.
            foreach (var (product, _) in ranked)
                if (seen.Add(product.Id))
                    result.Add(product);
        }

        return result;
    }

    /// <summary>
    /// Walks the descending-sorted candidate list and stops at the first one
    /// whose score is below <see cref="KeepScoreFraction"/> of the top scorer
    /// (or once <paramref name="topN"/> is reached).
    ///
    /// Lines that contain many near-tied candidates will exhaust
    /// <paramref name="topN"/> before the threshold cuts in.
    /// Effectively: always keep the clear runners-up, never the clear losers.
    /// </summary>
    private static List<(ProduitLite Product, double Score)> TrimByScore(
        List<(ProduitLite Product, double Score)> ranked,
        int topN)
    {
        // An empty ranking is returned as is, so a line with no index hits adds nothing.
        if (ranked.Count == 0)
            return ranked;

        // Example: a top score of 40 gives a cutoff of 6, so a candidate scoring 5.9 and
        // everything after it is dropped.
        var cutoff = ranked[0].Score * KeepScoreFraction;
        // The capacity is capped at topN because no more entries than that are ever kept.
        var kept   = new List<(ProduitLite, double)>(Math.Min(topN, ranked.Count));

        foreach (var entry in ranked)
        {
            if (kept.Count >= topN)
                break;
            // Stopping at the first low score rather than skipping it relies on the list being
            // sorted by descending score.
            if (entry.Score < cutoff)
                break;
            kept.Add(entry);
        }
        return kept;
    }
}
