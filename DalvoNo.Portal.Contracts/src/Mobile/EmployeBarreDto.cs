/*
 * Immutable record pairing an employee id and name with a primary and a secondary decimal value.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record EmployeBarreDto(
    int EmployeId,
    string Employe,
    decimal Valeur,
    decimal ValeurSecondaire);
