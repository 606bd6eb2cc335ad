/*
 * Result of a lot quantity adjustment: line, product name, quantities before and after, and
 * differences.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record AjustementLotResultatDto(
    int LigneEntreeId,
    string NomCommercial,
    string Lot,
    decimal QteAvant,
    decimal QteApres,
    decimal QteDiff,
    decimal TotalDiff);
