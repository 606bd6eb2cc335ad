namespace DalvoNo.Models;

/// <summary>
/// Family link between two clients (stored by name).
/// </summary>
public enum LienParente
{
    Conjoint,
    Enfant,
    Parent,
    Autre,
}
