namespace DalvoNo.Models;

/// <summary>
/// Kind of an insured client.
/// </summary>
public enum TypeAssure
{
    Assure,
    AyantDroit,
}
