namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Journal des stocks : lignee de stock + entree rollupee.
/// </summary>
public record LotStockJournalDto(
    long StockId,
    string Produit,
    string CodeBarre,
    string Lot,
    DateOnly? Expiration,
    decimal Qte,
    decimal QteInitiale,
    decimal PrixVente,
    DateTime? DateEntree,
    string NumeroEntree,
    string TypeEntree,
    string Source,
    string? SaisiPar = null,
    int? LigneEntreeId = null,
    Guid? ProduitId = null,
    bool EntreeCloturee = false,
    string? Blocage = null);
