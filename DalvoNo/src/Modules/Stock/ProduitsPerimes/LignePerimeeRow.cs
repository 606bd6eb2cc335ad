/*
 * Row of one expired-product line; TotalVente is stored as set, not computed from Qte and
 * PrixVente.
 */
namespace DalvoNo.Modules.Stock.ProduitsPerimes;

public class LignePerimeeRow
{
    public string Produit { get; set; }
    public string Lot { get; set; }
    public DateTime? Expiration { get; set; }
    public decimal Qte { get; set; }
    public decimal PrixVente { get; set; }
    public decimal TotalVente { get; set; }
}
