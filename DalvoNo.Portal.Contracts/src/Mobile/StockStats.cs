/*
 * Immutable stock statistics records: lots with expiry data, products with stock level, sales
 * velocity and reorder point, and stock with its last sale date.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record StockLotPeremptionDto(string Produit, string Lot, DateOnly Expiration, int JoursRestants, decimal Qte, decimal Valeur, bool EstPerime);

public record RuptureStockDto(string Produit, decimal QteStock, decimal Velocite, decimal UnitesVendues30J, decimal PointReappro);

public record DormantStockDto(string Produit, decimal QteStock, decimal Valeur, DateOnly? DerniereVente);
