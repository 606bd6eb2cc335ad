/*
 * Request setting one entry line's lot quantity to a target; DepotId optional.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record AjusterQteLotRequest(
    int LigneEntreeId,
    decimal QteCible,
    string Motif,
    int? DepotId = null);
