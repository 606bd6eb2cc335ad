/*
 * Flat read-only line of a CHIFA invoice, assigned in bulk to FactureJournalEntry.Lignes; its two
 * computed members turn the nullable Remboursable flag into text and a badge.
 */
using DalvoNo.Ressources.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Ligne de facture CHIFA pour l'écran d'exploration (read-only).</summary>
public class LigneFactureEntry
{
    public string?  NumEnr         { get; set; }
    public string?  ProduitNom     { get; set; }
    public string?  NumLot         { get; set; }
    public decimal  Qte            { get; set; }
    public decimal  Ppa            { get; set; }
    public decimal  Mont           { get; set; }
    public decimal? MontAs         { get; set; }
    public bool?    Remboursable   { get; set; }

    /// <summary>
    /// Both null and false show "Non".
    /// </summary>
    public string      RemboursableLabel => Remboursable == true ? "Oui" : "Non";
    public BadgeModel RemboursableBadge  => ChifaCodes.OuiNonBadge(Remboursable, "Remboursé", "Non remb.");
}
