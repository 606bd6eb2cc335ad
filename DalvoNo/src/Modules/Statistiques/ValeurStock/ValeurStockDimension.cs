/*
 * Holds one row of stock value: a title, a total and three category amounts, each also exposed as
 * text formatted with two decimals and a DA suffix.
 */
namespace DalvoNo.Modules.Statistiques.ValeurStock;

public class ValeurStockDimension
{
    public string Titre { get; set; }
    public decimal Total { get; set; }
    public decimal Medicament { get; set; }
    public decimal Parapharmacie { get; set; }
    public decimal Ingredients { get; set; }

    public string TotalStr => $"{Total:N2} DA";
    public string MedicamentStr => $"{Medicament:N2} DA";
    public string ParapharmacieStr => $"{Parapharmacie:N2} DA";
    public string IngredientsStr => $"{Ingredients:N2} DA";
}
