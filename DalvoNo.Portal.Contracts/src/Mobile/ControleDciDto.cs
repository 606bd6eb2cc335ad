/*
 * Pairs InteractionVenteDto entries with precautions grouped per lot, each group keyed by
 * LigneEntreeId.
 */
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

public record ControleDciDto(
    IReadOnlyList<InteractionVenteDto> Interactions,
    IReadOnlyList<PrecautionsLotDto> Precautions);
