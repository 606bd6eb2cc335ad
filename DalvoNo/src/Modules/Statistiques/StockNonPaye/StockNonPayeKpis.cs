/*
 * Totals for the unpaid-stock view: stock at purchase value, debts, unpaid stock, debt beyond
 * stock and a global percentage, each with a display string; the percentage shows at most one
 * decimal.
 */
namespace DalvoNo.Modules.Statistiques.StockNonPaye;

public class StockNonPayeKpis
{
    public decimal TotalStockAchat { get; set; }
    public decimal TotalDettes { get; set; }
    public decimal TotalNonPaye { get; set; }
    public decimal TotalDetteHorsStock { get; set; }
    public decimal PctGlobal { get; set; }
    public int NbFournisseursNonPaye { get; set; }

    public string TotalStockAchatStr => $"{TotalStockAchat:N2}";
    public string TotalDettesStr => $"{TotalDettes:N2}";
    public string TotalNonPayeStr => $"{TotalNonPaye:N2}";
    public string TotalDetteHorsStockStr => $"{TotalDetteHorsStock:N2}";
    public string PctGlobalStr => $"{PctGlobal:0.#} %";
}
