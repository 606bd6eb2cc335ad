/*
 * One row per supplier from StockNonPayeRepository: stock purchase value split into paid and
 * unpaid, debt and its part beyond stock, percentage unpaid and quantity. It also carries
 * formatted strings and flags marking positive unpaid or off-stock amounts.
 */
namespace DalvoNo.Modules.Statistiques.StockNonPaye;

public class StockNonPayeRow
{
    public string? Fournisseur { get; set; }
    public decimal ValeurStockAchat { get; set; }
    public decimal Dette { get; set; }
    public decimal StockNonPaye { get; set; }
    public decimal StockPaye { get; set; }
    public decimal DetteHorsStock { get; set; }
    public decimal PctNonPaye { get; set; }
    public decimal QteStock { get; set; }

    public string ValeurStockAchatStr => $"{ValeurStockAchat:N2}";
    public string DetteStr => $"{Dette:N2}";
    public string StockNonPayeStr => $"{StockNonPaye:N2}";
    public string StockPayeStr => $"{StockPaye:N2}";
    public string DetteHorsStockStr => $"{DetteHorsStock:N2}";
    public string PctNonPayeStr => $"{PctNonPaye:0.#} %";
    public string QteStockStr => $"{QteStock:N0}";
    public bool ANonPaye => StockNonPaye > 0;
    public bool ADetteHorsStock => DetteHorsStock > 0;
}
