/*
 * Immutable record describing one stock lot: the product it belongs to, the entry that received
 * it, its dates, prices and current stock. String properties start as empty strings, so they are
 * never null unless a caller sets them to null.
 */
using System;

namespace DalvoNo.Modules.Produits.Trace;

public sealed record LotSource
{
    public int Id { get; init; }
    public Guid ProduitId { get; init; }
    public string Produit { get; init; } = "";
    public string CodeBarre { get; init; } = "";
    public string NumeroLot { get; init; } = "";
    /// <summary>
    /// Null when the lot carries no expiry date.
    /// </summary>
    public DateTime? Expiration { get; init; }

    public decimal QteRecue { get; init; }
    public int DepotId { get; init; }
    public int EntreeId { get; init; }
    /// <summary>
    /// Nullable because an entry need not be tied to an inventory.
    /// </summary>
    public int? InventaireId { get; init; }
    public NatureEntree NatureEntree { get; init; }

    public DateTime DateEntree { get; init; }
    public DateTime? DateSaisie { get; init; }
    public string NumeroPiece { get; init; } = "";
    public string Tiers { get; init; } = "";
    public DalvoNo.Models.TypeEntree TypeDocument { get; init; }

    public DateTime? DateCloture { get; init; }

    public decimal PrixAchatTtc { get; init; }
    public decimal Net { get; init; }
    public decimal PrixVente { get; init; }
    public decimal Ppa { get; init; }
    public decimal Shp { get; init; }

    public bool IsVrac { get; init; }
    public string Observation { get; init; } = "";
    public string ObservationEntree { get; init; } = "";
    public decimal StockActuel { get; init; }
}
