namespace DalvoNo.Modules.Produits.Lots;

/// <summary>
/// Décomposition d'une quantité exprimée en boîtes par le conditionnement en
/// vrac du produit.
/// </summary>
public static class QteVrac
{
    /// <summary>
    /// One unit per pack, or fewer, leaves nothing to split, so quantities stay in boxes.
    /// </summary>
    public static bool EstPossible(int nbrUnitesParConditionnement) =>
        nbrUnitesParConditionnement > 1;

    /// <summary>Recompose une quantité en boîtes à partir de boîtes et d'unités.</summary>
    public static decimal EnBoites(decimal boites, decimal unites, int nbrUnitesParConditionnement)
    {
        if (!EstPossible(nbrUnitesParConditionnement)) return boites;
        // Example: 2 boxes + 3 units with 10 per pack gives 2.3.
        return boites + unites / nbrUnitesParConditionnement;
    }

    /// <summary>
    /// Décompose <paramref name="qte"/> boîtes en boîtes entières et en unités au pas
    /// <paramref name="nbrUnitesParConditionnement"/> : la partie décimale devient des unités
    /// arrondies, un reliquat égal au pas reporte une boîte entière.
    /// </summary>
    public static (decimal Boites, decimal Unites) Decomposer(decimal qte, int nbrUnitesParConditionnement)
    {
        if (!EstPossible(nbrUnitesParConditionnement)) return (qte, 0m);

        // Truncate goes toward zero, so a negative quantity keeps boxes and units with the same
        // sign.
        var bte = decimal.Truncate(qte);
        // Example: 2.35 with 10 per pack gives 2 boxes and 3.5, rounded to 4 units.
        var unites = decimal.Round((qte - bte) * nbrUnitesParConditionnement, MidpointRounding.AwayFromZero);

        // Un reliquat égal à <n> reporte une boîte entière, jamais "0 bte + n U".
        if (Math.Abs(unites) >= nbrUnitesParConditionnement)
        {
            // Example: 2.96 with 10 per pack rounds to 10 units and becomes 3 boxes, 0 units. Sign
            // keeps negatives symmetric.
            bte += Math.Sign(unites);
            unites = 0m;
        }

        return (bte, unites);
    }

    /// <summary>
    /// Représentation lisible d'une quantité en boîtes : "N bte" / "N U" / "N bte + M U" ;
    /// sans conditionnement en vrac, la quantité en boîtes avec deux décimales.
    /// </summary>
    public static string Afficher(decimal qteBoitesCanonique, int nbrUnitesParConditionnement)
    {
        if (!EstPossible(nbrUnitesParConditionnement))
            return qteBoitesCanonique.ToString("N2");

        var (bte, unites) = Decomposer(qteBoitesCanonique, nbrUnitesParConditionnement);

        // Zero shows as "0 bte".
        if (unites == 0) return $"{bte:N0} bte";
        if (bte == 0) return $"{unites:N0} U";
        return $"{bte:N0} bte + {unites:N0} U";
    }
}
