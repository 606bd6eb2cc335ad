namespace DalvoNo.Models.Enums;

/// <summary>
/// Kind of an employee leave.
/// </summary>
public enum TypeConge
{
    Annuel,
    Conge,
    CongeMaladie,
    CongeMaternite,
    Recuperation,
    SansSolde,
    AbsenceNonJustifiee,
}
