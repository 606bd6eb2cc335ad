namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>One historical achat for a product.</summary>
public record AchatHistoDto(
    DateTime Date,
    string Fournisseur,
    decimal Qte,
    decimal PrixAchat,
    TypeBonusMobile? TypeBonus,
    decimal ValeurBonus,
    bool EstDernier,
    int EntreeId = 0);
