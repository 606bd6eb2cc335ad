namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Paediatric guidance of a DCI (stored by name).
/// </summary>
public enum Pediatrie
{
    Aucune,
    RestrictionAge,
    Deconseille,
    Contreindique,
}
