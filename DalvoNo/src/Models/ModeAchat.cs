namespace DalvoNo.Models;

/// <summary>
/// How purchases are made from a supplier.
/// </summary>
public enum ModeAchat
{
    Direct,
    Commande,
}
