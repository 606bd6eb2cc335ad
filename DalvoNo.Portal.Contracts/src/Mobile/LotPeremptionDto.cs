using System;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Lot stock with expiry date.
/// GET /api/mobile/{database}/lots-peremption?seuil=90
/// </summary>
public record LotPeremptionDto(
    long StockId,
    string Produit,
    string CodeBarre,
    string Lot,
    DateOnly? Expiration,
    string Depot,
    decimal Qte,
    decimal PrixVente,
    decimal Valeur,
    bool EstPerime);
