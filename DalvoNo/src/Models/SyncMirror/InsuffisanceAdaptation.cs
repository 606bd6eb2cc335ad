namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Renal or hepatic impairment guidance of a DCI (stored by name).
/// </summary>
public enum InsuffisanceAdaptation
{
    Aucune,
    AdaptationLegere,
    AdaptationSevere,
    Contreindique,
}
