namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Context an interaction applies in (stored by name).
/// </summary>
public enum ContexteInteraction
{
    General,
    Grossesse,
    Pediatrie,
    SujetAge,
}
