namespace DalvoNo.Models;

/// <summary>
/// How often a report rule fires.
/// </summary>
public enum PeriodiciteRapport
{
    Quotidien,
    Hebdomadaire,
    Mensuel,
    Annuel,
}
