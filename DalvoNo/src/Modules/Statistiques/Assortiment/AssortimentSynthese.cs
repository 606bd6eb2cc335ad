/*
 * Turns the ABC key figures, the per-product ABC rows, the rotation × margin quadrants and the top
 * products into a SyntheseResultat through a SyntheseBuilder. It first records raw facts with
 * Donnee, then runs numbered rules that add info, warnings, alerts, positives and recommendations.
 * The thresholds are the public constants. Without margin rights, margin figures are left out of
 * the facts and every rule from section 4 onward is skipped. With no sales, the result is a single
 * info line.
 */
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Assortiment;

/// <summary>
/// Synthèse de l'analyse ABC et de la matrice produits (« Assortiment »). Les noms de quadrants
/// (<c>Étoiles</c>, <c>Vaches à lait</c>, <c>Dilemmes</c>, <c>Poids morts</c>) sont ceux
/// produits par <see cref="AssortimentRepository.GetMatriceRotationMargeAsync"/>.
/// </summary>
public static class AssortimentSynthese
{
    /// <summary>
    /// All thresholds are percentages on a 0–100 scale, compared against values such as
    /// PartProduitsA or Part. MinProduitsMatrice is a count of references.
    /// </summary>
    public const double ConcentrationForte = 10;
    public const double PartProduitDominant = 10; // % du CA d'un seul produit
    public const double PartClasseCForte = 60; // % de l'assortiment vendu en classe C → dormants
    public const double TauxMargeFaible = 8; // % de marge jugée trop faible
    public const int MinProduitsMatrice = 20;
    public const double PartVachesALaitForte = 30;

    private const string Etoiles = "Étoiles";
    private const string VachesALait = "Vaches à lait";
    private const string Dilemmes = "Dilemmes";
    private const string PoidsMorts = "Poids morts";

    public static SyntheseResultat Construire(AbcKpis kpis,
                                              IReadOnlyList<ProduitAbc> abc,
                                              IReadOnlyList<QuadrantStat> matrice,
                                              IReadOnlyList<ProduitPerf> top,
                                              bool voirMarges = true)
    {
        var b = new SyntheseBuilder();
        // Null lists are treated as empty, so the LINQ calls below never have to check for null.
        abc ??= new List<ProduitAbc>();
        matrice ??= new List<QuadrantStat>();
        top ??= new List<ProduitPerf>();

        // Without KPIs, with zero references, or with non-positive turnover, no rule runs, and the
        // ratios below never use a zero denominator.
        if (kpis is null || (kpis.NbTotal == 0 || kpis.CaTotal <= 0))
        {
            b.Info("Aucune vente sur la période : pas d'assortiment à analyser.");
            return b.Construire();
        }

        decimal margeTotale = abc.Sum(p => p.Marge);
        // Example: 45 class C references out of 60 gives 75 %. Since 60 ≥ 20 references and 75 ≥
        // 60, section 3 reports a dormant assortment.
        double partClasseC = kpis.NbTotal > 0 ? (double)kpis.NbC / kpis.NbTotal * 100 : 0;
        // Class A products sorted by CA descending, so the recommendation at section 1 names the
        // biggest sellers first.
        var golden = abc.Where(p => p.Classe == "A").OrderByDescending(p => p.CA).ToList();

        b.Donnee("CA de la période", Fmt.Da(kpis.CaTotal))
         .Donnee("Références vendues", Fmt.N(kpis.NbTotal))
         .Donnee("Classe A", $"{Fmt.Pluriel(kpis.NbA, "référence")} ({Fmt.Pct(kpis.PartProduitsA)}), {Fmt.Pct(kpis.PartCaA)} du CA")
         .Donnee("Classe B", Fmt.Pluriel(kpis.NbB, "référence"))
         .Donnee("Classe C", $"{Fmt.Pluriel(kpis.NbC, "référence")} ({Fmt.Pct(partClasseC)})")
         .Donnee("Taux de marge sur CA", voirMarges ? Fmt.Pct(Fmt.Part(margeTotale, kpis.CaTotal)) : null);

        foreach (var q in matrice)
            b.Donnee("Quadrant " + q.Nom, $"{Fmt.Pluriel(q.NbProduits, "produit")}, CA {Fmt.Da(q.CA)}" + (voirMarges ? $", marge {Fmt.Da(q.Marge)}" : ""));
        // Only the ten best ranks are listed, whatever size top arrives with.
        foreach (var p in top.OrderBy(x => x.Rang).Take(10))
            b.Donnee($"Top {p.Rang} : {p.Produit}", $"CA {Fmt.Da(p.CA)}, " + (voirMarges ? $"marge {Fmt.Pct(p.TauxMarge)}, " : "") + $"{Fmt.N(p.Unites)} unités");

        // 1) Concentration ABC
        string concentration = $"{Fmt.Pluriel(kpis.NbA, "référence")} ({Fmt.Pct(kpis.PartProduitsA)} de l'assortiment vendu) font {Fmt.Pct(kpis.PartCaA)} du CA.";
        // Few class A references carrying the revenue means high concentration. Example: NbA 5 at
        // 8 % of references is below 10, so this becomes a warning, while 15 % would stay
        // informational. NbA must be above zero so that an empty class A is not flagged.
        if (kpis.NbA > 0 && kpis.PartProduitsA < ConcentrationForte)
            b.Attention("CA très concentré : " + concentration).Recommander("Ne jamais laisser les références de classe A en rupture : les surveiller chaque jour dans « Stock & Péremption » (ruptures).");
        else
            b.Info(concentration);

        if (golden.Count > 0)
            b.Recommander("Négocier en priorité les remises et unités gratuites sur les références de classe A, à commencer par "
                          + Fmt.Liste(golden.Select(p => p.Produit), 3) + ".");

        // 2) Produit dominant
        var leader = abc.OrderByDescending(p => p.CA).FirstOrDefault();
        // The leader is the highest-CA row of abc. A Part of 12 crosses the 10 % threshold and
        // triggers the two-supplier recommendation.
        if (leader != null && leader.Part >= PartProduitDominant)
            b.Attention($"{leader.Produit} pèse à lui seul {Fmt.Pct(leader.Part)} du CA : une rupture ou un changement de prix sur ce produit se verrait immédiatement.")
             .Recommander($"Sécuriser l'approvisionnement de {leader.Produit} auprès de deux fournisseurs.");

        // 3) Classe C dominante en nombre de références = assortiment dormant
        if (kpis.NbTotal >= MinProduitsMatrice && partClasseC >= PartClasseCForte)
            b.Info($"{Fmt.Pluriel(kpis.NbC, "référence")} ({Fmt.Pct(partClasseC)} de l'assortiment vendu) ne font ensemble que " +
                   $"{Fmt.Pct(Fmt.Part(abc.Where(p => p.Classe == "C").Sum(p => p.CA), kpis.CaTotal))} du CA (classe C).")
             .Recommander("Commander les références de classe C à l'unité ou sur demande, sans réassort automatique, pour ne pas immobiliser de stock.");

        // Without margin rights, the method returns here, so the loss, low-margin and matrix
        // sections never appear.
        if (!voirMarges)
            return b.Construire();

        // 4) Produits vendus à perte
        var perte = abc.Where(p => p.CA > 0 && p.Marge < 0).OrderBy(p => p.Marge).ToList();
        // perte is sorted by ascending Marge, so the heaviest losses are named first. montant is
        // negative and is negated to show a positive loss. The positive "no loss" line is added
        // only when abc has rows.
        if (perte.Count > 0)
        {
            decimal montant = perte.Sum(p => p.Marge);
            b.Alerte($"{Fmt.Pluriel(perte.Count, "produit")} {(perte.Count > 1 ? "ont été vendus" : "a été vendu")} sous le coût d'achat sur la période " +
                     $"({Fmt.Da(-montant)} de perte) : {Fmt.Liste(perte.Select(p => p.Produit), 3)}.")
             .Recommander("Vérifier le prix d'achat saisi sur les entrées et le prix de vente de ces produits : une marge négative vient le plus souvent d'une erreur de saisie.",
                          true);
        }
        else if (abc.Count > 0)
            b.Positif("Aucun produit vendu à perte sur la période.");

        // 5) Meilleures ventes à marge anormalement faible
        var margeFaible = top.Where(p => p.CA > 0 && p.Marge >= 0 && p.TauxMarge < TauxMargeFaible).ToList();
        // Only products with CA and a non-negative margin are kept, so negative margins are not
        // counted in this section. A TauxMarge of 5 is below 8 and is listed.
        if (margeFaible.Count > 0)
            b.Attention($"Parmi les meilleures ventes, marge inférieure à {Fmt.Pct(TauxMargeFaible)} du CA pour " +
                        $"{Fmt.Liste(margeFaible.Select(p => $"{p.Produit} ({Fmt.Pct(p.TauxMarge)})"), 3)}.")
             .Recommander("Comparer le prix d'achat de ces produits chez les autres fournisseurs : sur de gros volumes, quelques points de remise pèsent lourd.");

        // 6) Lecture de la matrice
        if (kpis.NbTotal >= MinProduitsMatrice && matrice.Count > 0)
        {
            // Quadrant shares are measured against the matrix's own CA sum, not kpis.CaTotal.
            // Example: stars at 40 000 out of a matrix total of 100 000 show 40 %.
            decimal caTotal = matrice.Sum(q => q.CA);
            var etoiles = quadrant(Etoiles);
            var vaches = quadrant(VachesALait);
            var dil = quadrant(Dilemmes);
            var morts = quadrant(PoidsMorts);

            if (etoiles != null && etoiles.NbProduits > 0)
                b.Info($"Les {Fmt.Pluriel(etoiles.NbProduits, "produit")} « étoiles » (rotation et marge fortes) font {Fmt.Pct(Fmt.Part(etoiles.CA, caTotal))} du CA.");
            // Cash cows are mentioned only when they hold at least 30 % of the matrix revenue,
            // since the negotiation advice matters most then.
            if (vaches != null && vaches.NbProduits > 0 && Fmt.Part(vaches.CA, caTotal) >= PartVachesALaitForte)
                b.Info($"Les {Fmt.Pluriel(vaches.NbProduits, "produit")} « vaches à lait » (très vendus, marge faible) font {Fmt.Pct(Fmt.Part(vaches.CA, caTotal))} du CA.")
                 .Recommander("Négocier les remises sur les « vaches à lait » : sur ces volumes, chaque point de remise fournisseur rapporte le plus.");
            if (dil != null && dil.NbProduits > 0)
                b.Recommander($"Mettre en avant au comptoir et en vitrine les {Fmt.Pluriel(dil.NbProduits, "produit")} « dilemmes » : bonne marge mais peu vendus.");
            if (morts != null && morts.NbProduits > 0)
                b.Info($"{Fmt.Pluriel(morts.NbProduits, "produit")} « poids morts » (peu vendus, peu de marge) pour {Fmt.Da(morts.CA)} de CA ({Fmt.Pct(Fmt.Part(morts.CA, caTotal))}).")
                 .Recommander("Revoir le référencement des « poids morts » : ne les recommander qu'à la demande et écouler le stock restant.");
        }

        // The lookup ignores case. A quadrant name that is absent yields null, and its block above
        // is skipped.
        QuadrantStat quadrant(string nom) => matrice.FirstOrDefault(q => string.Equals(q.Nom, nom, System.StringComparison.OrdinalIgnoreCase));

        return b.Construire();
    }
}
