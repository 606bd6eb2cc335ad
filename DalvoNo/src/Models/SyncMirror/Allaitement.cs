namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Breastfeeding guidance of a DCI (stored by name).
/// </summary>
public enum Allaitement
{
    Aucune,
    InfoInconnue,
    PreCautionNonSpecifiee,
    Deconseille,
    Contreindique,
}
