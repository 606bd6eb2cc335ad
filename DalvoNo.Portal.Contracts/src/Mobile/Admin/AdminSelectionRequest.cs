namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Corps commun des actions en masse : POST /archive et /restore. Ids repris du
/// grid (tous les homonymes coches), Corbeille=true au restore pour viser les
/// lignes archivees.
/// </summary>
public record AdminSelectionRequest(
    IReadOnlyList<Guid> Ids,
    bool Corbeille);
