/*
 * Two flat row shapes for a sales-checking display: one aggregated per product with a rank, and
 * one per sold line. Each numeric or date value has a matching string property, preformatted with
 * two decimals or as day/month/year in the current culture, for binding.
 */
namespace DalvoNo.Modules.Sorties.Ventes.VentesAVerifier;

public class VenteAVerifierProduitRow
{
    public int Rang { get; set; }
    public string Produit { get; set; } = null!;
    public int NbLignes { get; set; }
    public decimal QteTotale { get; set; }
    public decimal MontantTotal { get; set; }
    public DateTime DerniereVente { get; set; }

    public string QteTotaleStr => $"{QteTotale:N2}";
    public string MontantTotalStr => $"{MontantTotal:N2}";
    /// <summary>
    /// An unset date (DateTime default) is shown as a dash instead of 01/01/0001.
    /// </summary>
    public string DerniereVenteStr => DerniereVente == default ? "—" : $"{DerniereVente:dd/MM/yyyy}";
}

public class VenteAVerifierLigneRow
{
    public DateTime Date { get; set; }
    public string Produit { get; set; } = null!;
    public string? Lot { get; set; }
    public string? CodeBarre { get; set; }
    public decimal Qte { get; set; }
    public decimal PrixVente { get; set; }
    public decimal Total { get; set; }
    public string? Vendeur { get; set; }

    public string DateStr => $"{Date:dd/MM/yyyy}";
    public string QteStr => $"{Qte:N2}";
    public string PrixVenteStr => $"{PrixVente:N2}";
    public string TotalStr => $"{Total:N2}";
}
