/*
 * Holds the LigneEntreeId values that PrecautionsLotDto entries in ControleDciDto also use as
 * keys.
 */
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

public record ControleDciRequest(IReadOnlyList<int> LigneEntreeIds);
