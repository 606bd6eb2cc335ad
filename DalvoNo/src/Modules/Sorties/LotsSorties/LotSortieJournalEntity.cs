namespace DalvoNo.Modules.Sorties.LotsSorties;

using DalvoNo.Core.Abstractions;
using Prism.Mvvm;

/// <summary>
/// Ligne de la relation "Lots sorties" : lot vendu (et rendu) + contexte du canal
/// d'origine.
/// </summary>
public class LotSortieJournalEntity : BindableBase, IPKable, IPKable<int>
{
    /// <summary>
    /// Rows are read-only journal lines; Id comes from the data source and is never assigned here.
    /// </summary>
    public int Id { get; set; }
    public int SortieId { get; set; }
    public DateTime Date { get; set; }
    public string Canal { get; set; }
    public string Client { get; set; }
    public string Employe { get; set; }
    public Guid ProduitId { get; set; }
    public string Produit { get; set; }
    public string CodeBarre { get; set; }
    public string Lot { get; set; }
    public DateTime? Expiration { get; set; }
    public decimal Qte { get; set; }
    public bool IsVrac { get; set; }
    public decimal QteUnites { get; set; }

    /// <summary>Quantité au sens du ticket : boîtes, ou unités pour le vrac.</summary>
    public decimal QteAffichee => IsVrac ? QteUnites : Qte;
    /// <summary>
    /// A negative quantity marks a returned line, so a sale of 2 returned shows as Qte = -2.
    /// </summary>
    public bool IsRetour => Qte < 0;
    public decimal PrixAchat { get; set; }
    public decimal PrixVente { get; set; }
    public decimal TotalVente { get; set; }
    public decimal Marge { get; set; }
    public bool IsChifa { get; set; }
    public bool IsInstance { get; set; }
    public bool IsInstanceReglee { get; set; }
    public decimal Majoration { get; set; }
    public int NumeroOrdreOrdonnancier { get; set; }
}
