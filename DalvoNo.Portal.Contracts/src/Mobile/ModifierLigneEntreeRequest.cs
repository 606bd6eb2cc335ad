/*
 * Request editing an entry line's sale and bulk prices; barcode optional.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record ModifierLigneEntreeRequest(
    int LigneEntreeId,
    decimal PrixVente,
    bool IsVrac,
    decimal PrixVrac,
    string? CodeBarreProduit = null);
