namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Un congé avec le nom de l'employé.</summary>
public record CongeDto(
    int Id,
    int EmployeId,
    string EmployeNomComplet,
    TypeCongeMobile Type,
    string TypeLibelle,
    DateOnly DateDebut,
    DateOnly DateFin,
    int NombreDeJours,
    string Motif);
