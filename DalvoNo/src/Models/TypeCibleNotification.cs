namespace DalvoNo.Models;

/// <summary>
/// What a notification rule target points at.
/// </summary>
public enum TypeCibleNotification
{
    Employe,
    Produit,
    Assure,
    AssureChifa,
    MotifCaisse,
    Autre,
}
