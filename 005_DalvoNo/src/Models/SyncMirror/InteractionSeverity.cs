namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Severity of a DCI interaction, stored as its number.
/// </summary>
public enum InteractionSeverity
{
    A_PRENDRE_EN_COMPTE,
    PRECAUTION_EMPLOI,
    ASSOCIATION_DECONSEILLEE,
    CONTRE_INDICATION,
}
