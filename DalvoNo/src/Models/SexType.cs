namespace DalvoNo.Models;

/// <summary>
/// Sex of a client.
/// </summary>
public enum SexType
{
    Homme,
    Femme,
}
