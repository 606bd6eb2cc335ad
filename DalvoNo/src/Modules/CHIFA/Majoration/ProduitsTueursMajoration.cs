namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Vue : produits en stock dont des lots sont facturés au-dessus du tarif de référence CHIFA,
/// ou sans tarif de référence.
///
/// Critère : <c>prix_facture &lt;= tarifrefer_</c> (inférieur ou égal), comparaison arrondie à deux décimales.
///
/// Même famille bien tarifée : pour chaque tueur, les autres fiches de la famille
/// <c>nom_dci_ | dosage_ | code_forme_</c>, agrégées par produit.
/// </summary>
public static class ProduitsTueursMajoration
{
    /// <summary>Inférieur ou égal, arrondi à deux décimales ; faux sans tarif de référence.</summary>
    public static bool EstSousTarifRef(decimal prixFacture, decimal tarifRef) =>
        tarifRef > 0 && Math.Round(prixFacture, 2) <= Math.Round(tarifRef, 2);

    /// <summary>
    /// Returns only products with at least one lot above the reference tariff or with no tariff.
    /// Each carries its well-priced alternatives, with basket items listed first.
    /// </summary>
    public static IReadOnlyList<ProduitTueur> Calculer(
        IEnumerable<LotStockTarifaire> lots,
        IReadOnlyDictionary<string, FicheChifaTarifaire> fiches,
        IEnumerable<string>? codesAuPanier,
        DateTime aujourdhui)
    {
        // Every lot needs a fiche, so an empty reference set can produce nothing.
        if (lots is null || fiches is null || fiches.Count == 0)
            return Array.Empty<ProduitTueur>();

        // Basket codes are matched ignoring case, and blank codes are dropped.
        var panier = new HashSet<string>(
            (codesAuPanier ?? Array.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)),
            StringComparer.OrdinalIgnoreCase);

        // Un lot expiré sort du périmètre.
        var parProduit = lots
            .Where(l => l is not null && l.Qte > 0 && !string.IsNullOrWhiteSpace(l.CodeCnas))
            .Where(l => !l.Expiration.HasValue || l.Expiration.Value.Date >= aujourdhui.Date)
            .Select(l =>
            {
                // Codes are trimmed before lookup. A lot without a fiche, or whose fiche is not
                // reimbursable, is dropped just below.
                fiches.TryGetValue(l.CodeCnas.Trim(), out var fiche);
                return (Lot: l, Fiche: fiche);
            })
            .Where(x => x.Fiche is not null && x.Fiche.Remboursable)
            .Select(x => (x.Lot, Fiche: x.Fiche!, Tueur: !EstSousTarifRef(x.Lot.PrixVente, x.Fiche!.TarifRef)))
            .GroupBy(x => x.Lot.ProduitId)
            .ToList();

        // Keeps, per product, only the lots at or under the reference. Products with none of those
        // never appear as alternatives.
        var bienTarifes = parProduit
            .Select(g => new
            {
                ProduitId = g.Key,
                Fiche = g.First().Fiche,
                Nom = g.First().Lot.Nom,
                Lots = g.Where(x => !x.Tueur).Select(x => x.Lot).ToList()
            })
            .Where(p => p.Lots.Count > 0)
            .ToList();

        // Index des familles sur les fiches CHIFA portées par ces produits : c'est la seule source des
        // alternatives.
        var parFamille = bienTarifes
            .Where(p => CleEquivalence(p.Fiche) is not null)
            .ToLookup(p => CleEquivalence(p.Fiche)!);

        var proposes = new List<ProduitTueur>();
        foreach (var g in parProduit)
        {
            // Lots above the reference or without one. For a 100.00 tariff, 100.004 rounds to
            // 100.00 and stays out, while 100.006 rounds to 100.01 and counts.
            var lotsTueurs = g.Where(x => x.Tueur).Select(x => x.Lot).ToList();
            if (lotsTueurs.Count == 0) continue; // produit déjà bien tarifé : hors vue

            var fiche = g.First().Fiche;
            var alternatifs = new List<AlternativeMajoration>();

            // The product's own well-priced lots come first, marked as the same product.
            var meme = bienTarifes.FirstOrDefault(p => p.ProduitId == g.Key);
            if (meme?.Lots is { Count: > 0 } lotsMeme)
                alternatifs.Add(Alternative(meme.ProduitId, meme.Nom, meme.Fiche, lotsMeme, memeProduit: true));

            var cle = CleEquivalence(fiche);
            // Other products of the family exclude this one. They are ordered local first, then
            // lowest minimum price, then name.
            if (cle is not null)
                alternatifs.AddRange(parFamille[cle]
                    .Where(p => p.ProduitId != g.Key)
                    .Select(p => Alternative(p.ProduitId, p.Nom, p.Fiche, p.Lots, memeProduit: false))
                    .OrderByDescending(a => a.IsLocal)
                    .ThenBy(a => a.PrixMin)
                    .ThenBy(a => a.Nom, StringComparer.CurrentCultureIgnoreCase));

            // A positive tariff here means some lot exceeds it; zero means the reference is
            // unknown.
            proposes.Add(new ProduitTueur(
                g.Key,
                g.First().Lot.Nom,
                fiche.CodeCnas,
                Libelle(fiche),
                GrapheCoPrescription.Noeud(fiche.NomDci, fiche.CodeCnas),
                fiche.TarifRef > 0 ? RaisonTueur.SousTarifRef : RaisonTueur.ReferenceInconnue,
                fiche.TarifRef,
                lotsTueurs.Min(l => l.PrixVente),
                lotsTueurs.Max(l => l.PrixVente),
                lotsTueurs.Sum(l => l.Qte),
                lotsTueurs.Count,
                fiche.IsLocal,
                panier.Contains(fiche.CodeCnas),
                alternatifs));
        }

        // Basket items come first, then products with an alternative, then by name.
        return proposes
            .OrderByDescending(t => t.AuPanier)
            .ThenByDescending(t => t.AAlternative)
            .ThenBy(t => t.Nom, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Clé de famille : DCI normalisé, dosage et forme. Nulle quand le DCI est vide.
    /// </summary>
    internal static string? CleEquivalence(FicheChifaTarifaire fiche)
    {
        // An empty DCI gives no family, so only the same-product alternative can be offered.
        var dci = GrapheCoPrescription.NormaliserDci(fiche.NomDci);
        return dci.Length == 0 ? null : $"{dci}|{Normaliser(fiche.Dosage)}|{Normaliser(fiche.CodeForme)}";
    }

    /// <summary>
    /// Makes " 500 mg" and "500 MG" give the same key part.
    /// </summary>
    private static string Normaliser(string? valeur) => (valeur ?? string.Empty).Trim().ToUpperInvariant();

    private static string Libelle(FicheChifaTarifaire fiche) =>
        string.Join(" ", new[] { fiche.NomDci, fiche.Dosage }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

    /// <summary>
    /// Min and Max throw on an empty list; every caller passes at least one lot.
    /// </summary>
    private static AlternativeMajoration Alternative(Guid produitId, string nom, FicheChifaTarifaire fiche, List<LotStockTarifaire> lots, bool memeProduit) =>
        new(
            produitId,
            nom,
            memeProduit,
            fiche.IsLocal,
            fiche.TarifRef,
            lots.Min(l => l.PrixVente),
            lots.Max(l => l.PrixVente),
            lots.Sum(l => l.Qte),
            lots.Count);
}
