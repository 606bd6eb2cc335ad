namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Alcohol guidance of a DCI (stored by name).
/// </summary>
public enum InteractionAlcool
{
    Aucune,
    PrecautionPresence,
    Deconseille,
    Contreindique,
}
