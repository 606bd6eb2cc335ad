/*
 * Bundles a list of CibleVignettesDto entries with one shared QuotaIaMobileDto value.
 */
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

public record VignettesCiblesDto(
    IReadOnlyList<CibleVignettesDto> Cibles,
    QuotaIaMobileDto Quota);
