/*
 * Record of invoice amount totals plus a line count and quantity sums; FactureExtraiteDto can
 * carry one as Recalcules.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record TotauxFactureDto(
    decimal TotalHt,
    decimal TotalRemise,
    decimal TotalTva,
    decimal TotalTtc,
    decimal TotalNet,
    decimal TotalPpa,
    decimal TotalShp,
    int NbLignes,
    decimal QteFacturee,
    decimal QteUg);
