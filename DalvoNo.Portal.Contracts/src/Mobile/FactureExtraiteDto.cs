/*
 * Record carrying one invoice result: validity and rejection reason, header fields (date kept as
 * text), amount totals, optional lines, quota and optional recomputed totals.
 */
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Trailing parameters default to zero, false or null, so callers may omit them.
/// </summary>
public record FactureExtraiteDto(
    bool Valide,
    string? MotifRejet,
    string? TypeDocument,
    string? FournisseurNom,
    string? Numero,
    string? DateFacture,
    decimal TotalHt,
    decimal TotalTva,
    decimal TotalNet,
    IReadOnlyList<LigneFactureExtraiteDto>? Lignes,
    QuotaIaMobileDto Quota,
    decimal TotalTtc = 0m,
    decimal TotalRemise = 0m,
    decimal TotalPpa = 0m,
    decimal TotalShp = 0m,
    bool RemiseGlobale = false,
    TotauxFactureDto? Recalcules = null);
