using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace;

/// <summary>
/// Vue en lecture sur un <see cref="StockTransaction"/> — un mouvement de stock.
/// </summary>
/// <param name="Id">Id de la transaction.</param>
/// <param name="LotId">Id du lot concerné.</param>
/// <param name="DepotId">Id du dépôt concerné.</param>
/// <param name="Qte">Quantité en unités (positif = entrée, négatif = sortie).</param>
/// <param name="LastModified">Date de la transaction.</param>
/// <param name="Type">Type de transaction (Reception, Vente, Avoir, etc.).</param>
/// <param name="LigneSortieId">Ligne de sortie source (null pour Reception / Avoir / Inventaire).</param>
/// <param name="LigneAvoirId">Ligne d’avoir source (null sauf Avoir).</param>
public sealed record TransactionSource(
    int Id,
    int LotId,
    int DepotId,
    decimal Qte,
    DateTime LastModified,
    StockTransactionType Type,
    int? LigneSortieId,
    int? LigneAvoirId);
