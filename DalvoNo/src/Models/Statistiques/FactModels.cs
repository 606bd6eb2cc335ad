/*
 * Hold one row per sale line or purchase line, with product, supplier and employee ids, grouping
 * text and money amounts stored at that grain. Both classes are plain settable properties, and
 * each pairs a document id with a line id: SortieId with LigneSortieId, and EntreeId with
 * LigneEntreeId.
 */
#nullable disable
namespace DalvoNo.Models.Statistiques;

public class FaitVentes
{
    public long Id { get; set; }
    public int DateKey { get; set; }
    public int HeureLocale { get; set; }
    public int SortieId { get; set; }
    public int LigneSortieId { get; set; }
    public System.Guid ProduitId { get; set; }
    public string CategorieProduit { get; set; }
    public int? DCIId { get; set; }
    public int? FabricantId { get; set; }
    public int? EmployeId { get; set; }
    public int? ClientId { get; set; }
    public string Canal { get; set; }
    public bool IsVrac { get; set; }
    public string Organisme { get; set; }
    public string OrigineDocument { get; set; }
    /// <summary>
    /// Nullable here, but non-nullable in FaitAchats and AggVentesFournisseur, so a sale line can
    /// be stored without a supplier.
    /// </summary>
    public System.Guid? FournisseurId { get; set; }
    public decimal Quantite { get; set; }
    public decimal Unites { get; set; }
    public decimal MontantNet { get; set; }
    public decimal CoutAchat { get; set; }
    public decimal Marge { get; set; }
    public decimal TauxTva { get; set; }
    public decimal MontantTva { get; set; }
    public decimal MontantHt { get; set; }
    public decimal PartCaisse { get; set; }
    public decimal PartAssure { get; set; }
    public decimal MajorationVentilee { get; set; }
    public decimal FaeVentile { get; set; }
    /// <summary>
    /// Plain int rather than nullable, so a sale row cannot leave it empty the way it can leave
    /// FournisseurId.
    /// </summary>
    public int LigneEntreeId { get; set; }
    public decimal QuantiteUg { get; set; }
    public decimal MontantUg { get; set; }
}

public class FaitAchats
{
    public long Id { get; set; }
    public int DateKey { get; set; }
    public int EntreeId { get; set; }
    public int LigneEntreeId { get; set; }
    public System.Guid FournisseurId { get; set; }
    public System.Guid ProduitId { get; set; }
    public string CategorieProduit { get; set; }
    public int? DCIId { get; set; }
    public int? FabricantId { get; set; }
    public int DepotSetId { get; set; }
    public int? EmployeId { get; set; }
    /// <summary>
    /// Flags the row itself; this class sets no sign rule on the amounts below.
    /// </summary>
    public bool EstAvoir { get; set; }
    public decimal Qte { get; set; }
    public decimal PrixHt { get; set; }
    public decimal TotalHt { get; set; }
    public decimal TotalTtc { get; set; }
    public decimal TotalTva { get; set; }
    public decimal TotalRemise { get; set; }
    public decimal TotalNet { get; set; }
    public decimal ValeurBonus { get; set; }
}
