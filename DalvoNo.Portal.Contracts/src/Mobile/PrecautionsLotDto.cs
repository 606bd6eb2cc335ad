using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Précautions climatiques/populations sensibles d'un lot, par LigneEntreeId.
/// </summary>
public record PrecautionsLotDto(int LigneEntreeId, IReadOnlyList<PrecautionDciDto> Precautions);
