using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

/// <summary>
/// Contrôle la cohérence des prix lus sur une vignette.
///
/// Le prix de vente d'un médicament conventionné est la somme du prix
/// public du laboratoire (PPA) et de l'honoraire du pharmacien (SHP).
/// Une vignette ne montre pas toujours le PPA seul : beaucoup n'affichent
/// qu'un prix global, que le modèle a tendance à recopier aussi bien dans
/// PPA que dans PrixVente.
///
/// Cinq cas sont traités ci-dessous.
/// </summary>
public static class VignettePriceReconciler
{
    /// <summary>
    /// One centime of slack absorbs rounding between the printed prices.
    /// </summary>
    private const decimal Tolerance = 0.01m;

    public readonly record struct Prices(decimal Ppa, decimal Shp, decimal PrixVente, bool IsCoherent);

    public static Prices Reconcile(decimal ppa, decimal shp, decimal prixVente)
    {
        // Negative reads are clamped to 0. SHP is snapped by ShpReconciler before it enters any
        // sum.
        ppa = Math.Max(0m, ppa);
        prixVente = Math.Max(0m, prixVente);
        shp = ShpReconciler.Snap(Math.Max(0m, shp));

        // Example: PPA 120.00 with SHP 1.50 and no sale price gives a sale price of 121.50. A sale
        // price of 121.50 with no PPA gives a PPA of 120.00.
        bool aPpa = ppa > 0m;
        bool aPv = prixVente > 0m;

        // Aucun prix imprimé sur l'étiquette.
        if (!aPpa && !aPv) return new(0m, shp, 0m, true);

        // Seulement un prix public imprimé : le prix de vente est reconstitué.
        if (aPpa && !aPv) return new(ppa, shp, Math.Round(ppa + shp, 2), true);

        // Seulement un prix de vente imprimé, sans PPA : le PPA est déduit.
        if (!aPpa && aPv) return new(Math.Round(prixVente - shp, 2), shp, prixVente, true);

        // Les deux sont imprimés : on les laisse tels quels s'ils se correspondent.
        decimal attendu = Math.Round(ppa + shp, 2);
        // Within tolerance, the sale price is replaced by the exact sum, so 121.51 becomes 121.50.
        // Beyond it, the values read are kept and IsCoherent is false.
        if (Math.Abs(attendu - prixVente) <= Tolerance)
            return new(ppa, shp, attendu, true);

        // Les deux divergent : l'un des deux a été mal lu. On garde les valeurs
        // lues et on signale l'incohérence.
        return new(ppa, shp, prixVente, false);
    }
}
