namespace DalvoNo.Models;

/// <summary>
/// Psychotropic schedule of a DCI (stored by name, at most 20 characters).
/// </summary>
public enum ListePsychotrope
{
    ListeI,
    ListeII,
}
