namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Guidance of a DCI for the elderly (stored by name).
/// </summary>
public enum SujetAge
{
    Aucune,
    Prudence,
    AdaptationPosologique,
    Deconseille,
}
