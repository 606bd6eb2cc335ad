using System.Collections.Generic;
using System.Windows.Media;

namespace DalvoNo.Modules.Statistiques.StockFournisseur;

/// <summary>
/// Une ligne = valeur de la marchandise non vendue détenue PAR UN fournisseur
/// donné (valeur d'achat), détaillée par famille (médicament / parapharmacie)
/// et par type (produit en stock / bon de livraison non régularisé / facture d'achat).
/// </summary>
public class StockFournisseurRow
{
    /// <summary>
    /// Values are purchase prices; stock, delivery notes and invoices each feed a distinct
    /// supplier-debt heading.
    /// </summary>
    public string Fournisseur { get; set; }

    /// <summary>Stock actuellement en rayon (masvente=true) -> Dette fournisseur "Stock en cours".</summary>
    public decimal StockGlob { get; set; }

    /// <summary>BL non régularisés (masvente=false) -> Dette fournisseur "BL non régularisés".</summary>
    public decimal TotalBl { get; set; }

    /// <summary>Factures d'achat -> Dette fournisseur "Montant facture".</summary>
    public decimal TotalFact { get; set; }

    /// <summary>Part "Stock en cours" qui est un médicament / parapharmacie.</summary>
    public decimal TotFMed { get; set; }
    /// <summary>
    /// Parapharmacy part of "Stock en cours"; with TotFMed it splits StockGlob by family.
    /// </summary>
    public decimal TotFPara { get; set; }

    /// <summary>Part "BL non régularisés" qui est un médicament / parapharmacie.</summary>
    public decimal TotBMed { get; set; }
    /// <summary>
    /// Parapharmacy part of "BL non régularisés"; with TotBMed it splits TotalBl by family.
    /// </summary>
    public decimal TotBPara { get; set; }

    /// <summary>Nombre d'unités en stock (stock quantité globale).</summary>
    public decimal NbU { get; set; }
    /// <summary>
    /// Counts are decimal but formatted without decimals in their Str counterparts.
    /// </summary>
    public decimal NbBl { get; set; }
    public decimal NbBMed { get; set; }
    public decimal NbBPara { get; set; }
    public decimal NbFMed { get; set; }
    public decimal NbFPara { get; set; }

    /// <summary>
    /// Display strings use two decimals and the current culture's group separator.
    /// </summary>
    public string StockGlobStr => $"{StockGlob:N2}";
    public string TotalBlStr => $"{TotalBl:N2}";
    public string TotalFactStr => $"{TotalFact:N2}";
    public string TotFMedStr => $"{TotFMed:N2}";
    public string TotFParaStr => $"{TotFPara:N2}";
    public string TotBMedStr => $"{TotBMed:N2}";
    public string TotBParaStr => $"{TotBPara:N2}";
    public string NbUStr => $"{NbU:N0}";
    public string NbBlStr => $"{NbBl:N0}";
    public string NbBMedStr => $"{NbBMed:N0}";
    public string NbBParaStr => $"{NbBPara:N0}";
    public string NbFMedStr => $"{NbFMed:N0}";
    public string NbFParaStr => $"{NbFPara:N0}";
}
