using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Interaction connue du référentiel entre deux DCI.
/// </summary>
public readonly record struct InteractionConnue(
    int Id,
    int DciA,
    int DciB,
    InteractionSeverity Severity,
    string Description,
    string ConduiteATenir);
