namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Severity of a DCI interaction, stored as its number; the strongest has the lowest.
/// </summary>
public enum InteractionSeverity
{
    CONTRE_INDICATION,
    ASSOCIATION_DECONSEILLEE,
    PRECAUTION_EMPLOI,
    A_PRENDRE_EN_COMPTE,
}
