namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>One historical achat for a product.</summary>
public record AchatHistoDto(
    DateTime Date,
    string Fournisseur,
    decimal Qte,
    decimal PrixAchat,
    TypeBonusMobile? Bonus,
    decimal BonusValeur,
    bool IsLatest,
    int EntreeId = 0);
