using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <summary>
/// Une ligne de l'historique des achats d'un produit chez un fournisseur : un BL ou une facture fournisseur,
/// avec date, pièce, quantité, prix d'achat, prix tarif et bonus.
/// </summary>
public class AchatFournisseurHistoEntry
{
    /// <summary>Id de l'EntreeFournisseurSet sous-jacente.</summary>
    public int EntreeId { get; set; }

    public DateTime Date { get; set; }
    public string Fournisseur { get; set; }

    /// <summary>Id du fournisseur.</summary>
    public Guid? FournisseurId { get; set; }

    public bool EstBL { get; set; }

    /// <summary>
    /// Every entry that is not a BL is labelled as an invoice.
    /// </summary>
    public string PieceStr => EstBL ? "BL" : "Fact.";

    public decimal Qte { get; set; }
    public decimal PrixAchat { get; set; }
    public decimal PrixTarif { get; set; }

    public TypeBonus TypeBonus { get; set; }
    /// <summary>
    /// Only a strictly positive ValeurBonus counts as a bonus. Zero or negative values show "—" in
    /// both bonus columns.
    /// </summary>
    public decimal ValeurBonus { get; set; }

    /// <summary>
    /// Vrai pour la ligne correspondant à l'<c>EntreeFournisseurSet</c> sélectionnée, mise en évidence dans la grille.
    /// </summary>
    public bool IsLatest { get; set; }

    /// <summary>Vrai quand cette pièce porte un bonus de valeur non nulle.</summary>
    public bool HasBonus => ValeurBonus > 0;

    /// <summary>Libellé du type de bonus, « — » sans bonus.</summary>
    public string TypeBonusLabel => HasBonus
        ? TypeBonus switch
        {
            TypeBonus.Ristourne => "Remise",
            TypeBonus.UG_Pourcent => "UG %",
            TypeBonus.UG_Qte => "UG boîtes",
            _ => TypeBonus.ToString(),
        }
        : "—";

    /// <inheritdoc cref="BonusUnite.Afficher(TypeBonus, decimal)"/>
    public string ValeurBonusStr => HasBonus ? BonusUnite.Afficher(TypeBonus, ValeurBonus) : "—";

    public string DateStr => Date.ToString("dd/MM/yyyy");
    public string DatePieceStr => $"{DateStr} · {PieceStr}";
    /// <summary>
    /// Group separators and at most two decimals, following the current culture. For example,
    /// 1234.5 gives "1,234.5" in English.
    /// </summary>
    public string QteStr => Qte.ToString("#,##0.##");
    public string PrixAchatStr => PrixAchat.ToString("N2");
    /// <summary>
    /// A tariff price of zero or below is shown as "—" rather than 0.00.
    /// </summary>
    public string PrixTarifStr => PrixTarif > 0 ? PrixTarif.ToString("N2") : "—";
    public string FournisseurStr => !string.IsNullOrWhiteSpace(Fournisseur) ? Fournisseur : "—";
}
