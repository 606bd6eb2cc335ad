namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// <c>GET /api/mobile/stock/rechercher?codeBarre=...&amp;depotId=...</c> —
/// toutes les lignes encore en stock pour ce code-barres. Sert au mode
/// « sélection » du scan : on choisit soi-même le lot à sortir.
/// </summary>
public record StockRechercheRequest(
    string CodeBarre,
    int? DepotId = null,
    bool InclureStockZero = false);
