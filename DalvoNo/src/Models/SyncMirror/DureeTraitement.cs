namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Typical treatment length of a DCI (stored by name).
/// </summary>
public enum DureeTraitement
{
    NonPrecisee,
    Courte,
    Moyenne,
    Longue,
    Chronique,
}
