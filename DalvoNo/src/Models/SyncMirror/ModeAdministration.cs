namespace DalvoNo.Models.SyncMirror;

/// <summary>
/// Route of administration of a DCI (stored by name).
/// </summary>
public enum ModeAdministration
{
    NonPrecise,
    Orale,
    Injectable,
    Cutanee,
    Inhalee,
    Rectale,
    Ophtalmique,
}
