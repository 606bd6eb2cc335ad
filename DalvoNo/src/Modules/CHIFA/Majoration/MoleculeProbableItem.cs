using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Un groupe de chips : les produits de la même molécule, présentés comme un seul produit tueur.
/// </summary>
public sealed class MoleculeProbableItem
{
    public IReadOnlyList<TueurProbable> Produits { get; }
    /// <summary>
    /// Grouper never builds an empty group, so Produits[0] always exists.
    /// </summary>
    private TueurProbable Premier => Produits[0];

    /// <summary>
    /// Private: groups come only from Grouper, which guarantees at least one product each.
    /// </summary>
    private MoleculeProbableItem(IReadOnlyList<TueurProbable> produits) => Produits = produits;

    /// <summary>
    /// Groupe les prédictions par molécule. Les tueurs arrivent déjà du plus probable au moins
    /// probable, et un groupe en hérite dans l'ordre : le premier du groupe est le plus probable.
    /// </summary>
    public static IReadOnlyList<MoleculeProbableItem> Grouper(IEnumerable<TueurProbable> tueurs) =>
        (tueurs ?? []).GroupBy(t => t.Molecule).Select(g => new MoleculeProbableItem([.. g])).ToList();

    /// <summary>
    /// Probability 0.4567 shows as "46 %"; the group takes the probability of its first, most
    /// probable product.
    /// </summary>
    public string Probabilite => $"{Premier.Probabilite * 100d:0} %";
    public string Raison => Premier.Raison;

    /// <summary>Le produit tueur, ou la molécule quand elle en compte plusieurs.</summary>
    public string Nom =>
        Produits.Count == 1
            ? Premier.Tueur.Nom
            : Premier.ProduitDejaServi
                ? $"{Premier.Tueur.Nom} (déjà servi) + {Produits.Count - 1} autre(s) {Premier.Molecule}"
                : $"{Premier.Molecule} — {Produits.Count} produits tueurs ({Premier.Tueur.Nom}…)";

    /// <summary>Le prix et le tarif de référence, quand il n'y a qu'un produit.</summary>
    public string Detail =>
        Produits.Count <= 1
            ? Premier.Tueur.Raison == RaisonTueur.SansTarifRef
                ? "(sans tarif de référence)"
                : $"({Premier.Tueur.PrixMax:N2} DA > TR {Premier.Tueur.TarifRef:N2})"
            : string.Empty;

    public bool AAlternative => Produits.Any(p => p.Tueur.AAlternative);

    /// <summary>
    /// Le remède : la première alternative du premier produit tueur du groupe qui en a une.
    /// </summary>
    public string Conseil
    {
        get
        {
            // The advice follows the first product that has an alternative, which may not be the
            // group's first product.
            var tueur = Produits.FirstOrDefault(p => p.Tueur.AAlternative)?.Tueur;
            var alt = tueur?.Alternatives.FirstOrDefault();
            if (alt == null) return "aucune alternative en stock";
            // En groupé (plusieurs produits tueurs de la molécule), plusieurs peuvent partager le
            // même conseil : on rappelle lequel est visé, pour ne pas alerter sur le mauvais produit.
            var cible = Produits.Count > 1 ? $" (au lieu de {tueur!.Nom})" : string.Empty;
            return alt.MemeProduit
                ? $"servir l'autre lot à {alt.PrixMin:N2} DA{cible}"
                : $"servir {alt.Nom} à {alt.PrixMin:N2} DA{cible}";
        }
    }

    /// <summary>
    /// Le détail de la molécule pour la bulle : les produits, leurs prix et leurs TR.
    /// </summary>
    public string Bulle =>
        Raison + System.Environment.NewLine +
        string.Join(System.Environment.NewLine, Produits.Select(p =>
            "• " + p.Tueur.Nom + " — " +
            (p.Tueur.Raison == RaisonTueur.SansTarifRef
                ? "sans tarif de référence"
                : $"{p.Tueur.PrixMax:N2} DA > TR {p.Tueur.TarifRef:N2}")));
}
