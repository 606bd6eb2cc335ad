using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Notifications;

/// <summary>
/// Payload d'une notification de mouvement de produit. Le payload porte
/// le sens du mouvement, le produit, la quantité et, le cas échéant, la
/// sortie, la ligne d'entrée et le stock restant.
/// </summary>
public record MouvementProduitData(
    string Sens,
    Guid ProduitId,
    string NomProduit,
    decimal Qte,
    int? SortieId = null,
    int? LigneEntreeId = null,
    decimal? StockRestant = null);
