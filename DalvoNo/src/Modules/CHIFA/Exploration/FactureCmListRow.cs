/*
 * Defines the CM invoice list row and its detail lines. Raw codes and sentinel dates stay in the
 * stored properties, and read-only properties turn them into display text and badges through
 * ChifaCodes. Only Lignes raises change notification, so lines assigned after the row is shown
 * still reach the grid.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Ressources.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Entrée de la grille liste Factures CM (n°, N° Assuré, Montant,
/// Date, Etat). État traduit en libellé français pour l'UI.</summary>
public class FactureCmJournalEntry : BindableBase, IPKable<string>
{
    public string Id { get; set; } = null!;
    public string NumFact { get; set; } = null!;
    public DateTime? DateFact { get; set; }
    public DateOnly? DateCm { get; set; }
    public string NumAssure { get; set; } = null!;
    /// <summary>Rang ayant droit du dossier CM.</summary>
    public string? RangAd { get; set; }
    public string? CodeCentre { get; set; }
    public string NumBord { get; set; } = null!;
    public string? RefCm { get; set; }
    public int? DecisionCm { get; set; }
    public string? MotifCm { get; set; }
    public decimal? MontFact { get; set; }
    public decimal? MontAs { get; set; }
    public char? Etat { get; set; }

    /// <summary>
    /// Null and dates before 2 January 1900, including DateTime.MinValue, show as a dash. Any other
    /// date shows as dd/MM/yyyy.
    /// </summary>
    public string DateStr => ChifaCodes.Texte(DateFact);
    public string DateCmStr => ChifaCodes.Texte(DateCm);
    public string EtatLabel => ChifaCodes.EtatFacture(Etat);
    public BadgeModel EtatBadge => ChifaCodes.EtatFactureBadge(Etat);
    /// <summary>
    /// A blank RangAd leaves the insured number alone. Otherwise NumAssure "123" with RangAd "01"
    /// reads "123 / 01", with RangAd left untrimmed.
    /// </summary>
    public string AssureLabel => string.IsNullOrWhiteSpace(RangAd) ? NumAssure : $"{NumAssure} / {RangAd}";
    /// <summary>
    /// A rank made only of zeros, such as "00", gives the insured badge, while "01" gives "Enfant
    /// 01".
    /// </summary>
    public BadgeModel RangBadge => ChifaCodes.RangBadge(RangAd);

    private List<LigneFactureCmEntry> lignes = new();

    /// <summary>Lignes de la facture CM.</summary>
    public List<LigneFactureCmEntry> Lignes
    {
        get => lignes;
        // SetProperty notifies only when the new list is a different reference, so adding items to
        // the current list does not refresh bindings.
        set => SetProperty(ref lignes, value);
    }
}

/// <summary>Ligne d'une facture CM.</summary>
public class LigneFactureCmEntry
{
    public string NumEnr { get; set; } = null!;
    public string? ProduitNom { get; set; }
    public decimal Qte { get; set; }
    public decimal? QteAccord { get; set; }
    public decimal? QteRej { get; set; }
    public decimal Ppa { get; set; }
    public decimal Mont { get; set; }
    public string? DecisionCm { get; set; }

    /// <summary>Pictogramme de décision (Accordée ✓ vert / Rejetée ✕ rouge / Partielle ▣
    /// orange / sans décision —).</summary>
    public BadgeModel DecisionBadge => (QteRej ?? 0m) > 0m && (QteAccord ?? 0m) > 0m
        ? new BadgeModel(BadgeVariant.Orange, "Partielle", "▣")
        : (QteRej ?? 0m) > 0m
            ? new BadgeModel(BadgeVariant.Red, "Rejetée", "✕")
            : (QteAccord ?? 0m) > 0m
                ? new BadgeModel(BadgeVariant.Green, "Accordée", "✓")
                : new BadgeModel(BadgeVariant.Gray, "—", null);
}
