namespace DalvoNo.Models;

/// <summary>
/// Kind of an exchange operation waiting in the outbox.
/// </summary>
public enum TypeOperationEchange
{
    Transmission,
    Annulation,
    AcceptationEntrante,
    RefusEntrant,
}
