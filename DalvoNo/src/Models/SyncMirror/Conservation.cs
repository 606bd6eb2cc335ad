namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Storage condition of a DCI (stored by name).
/// </summary>
public enum Conservation
{
    TemperatureAmbiante,
    Refrigere,
    Congele,
}
