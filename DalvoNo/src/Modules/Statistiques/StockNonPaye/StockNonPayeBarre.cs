/*
 * Bar model for one supplier in a chart of paid versus unpaid stock, carrying segment widths,
 * brushes and values formatted with two decimals.
 */
namespace DalvoNo.Modules.Statistiques.StockNonPaye;

public class StockNonPayeBarre
{
    public string? Fournisseur { get; set; }
    public double LargeurPaye { get; set; }
    public double LargeurNonPaye { get; set; }
    public System.Windows.Media.Brush? PinceauPaye { get; set; }
    public System.Windows.Media.Brush? PinceauNonPaye { get; set; }
    public string? PctStr { get; set; }
    public decimal ValeurStock { get; set; }
    public decimal NonPaye { get; set; }

    public string ValeurStockStr => $"{ValeurStock:N2}";
    public string NonPayeStr => $"{NonPaye:N2}";
}
