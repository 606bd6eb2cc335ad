/*
 * Request removing a quantity from an entry line's lot, with a reason.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record FauxStockLotRequest(
    int LigneEntreeId,
    decimal QteASortir,
    string Motif,
    int? DepotId = null);
