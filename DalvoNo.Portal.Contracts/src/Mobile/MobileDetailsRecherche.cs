/*
 * Lists search operators and field editor kinds, numbered from 0 in declared order, so reordering
 * members changes their values.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public enum OperateurRecherche
{
    Equals,
    NotEquals,
    Contains,
    StartsWith,
    EndsWith,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    IsNull,
    IsNotNull
}

public enum EditeurRecherche
{
    Text,
    Numeric,
    Date,
    Boolean,
    Enum
}
