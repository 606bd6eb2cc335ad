namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Pregnancy guidance of a DCI (stored by name).
/// </summary>
public enum Grossesse
{
    Aucune,
    AutoriseT1T2,
    AutoriseT2T3,
    PrecautionNonSpecifiee,
    Deconseille,
    Contreindique,
    ContreindiqueT1,
    ContreindiqueT2T3,
}
