namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>Un lot de stock.</summary>
public sealed record LotStockTarifaire(
    int LotId,
    Guid ProduitId,
    string Nom,
    string? CodeCnas,
    string? NumeroLot,
    decimal PrixVente,
    decimal Qte,
    DateTime? Expiration);

/// <summary>Une fiche CHIFA.</summary>
public sealed record FicheChifaTarifaire(
    string CodeCnas,
    string NomDci,
    string? Dosage,
    string CodeForme,
    decimal TarifRef,
    bool IsLocal,
    bool Remboursable);
