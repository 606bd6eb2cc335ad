/*
 * Immutable records carrying employee detail, save, removal, role and permission-exception data,
 * with no logic of their own.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record EmployeDetailRequest(int EmployeId);

/// <summary>
/// Only Id, Nom and Prenom must be given; the others default to Sexe Homme, zero salary and Actif
/// true.
/// </summary>
public record EnregistrerEmployeRequest(
    int? Id, string Nom, string Prenom,
    SexeMobile Sexe = SexeMobile.Homme,
    string? DateNaissance = null, DateOnly? DateEmbauche = null,
    decimal SalaireDeBase = 0,
    string? Adresse = null, string? Telephone = null, string? Email = null,
    string? Nss = null, string? Npi = null, string? Observations = null,
    bool Actif = true, int? RoleId = null, string? CodePin = null);

public record SupprimerEmployeRequest(int EmployeId);
/// <summary>
/// Desactive reports a deactivation in place of removal, with Message giving the reason.
/// </summary>
public record EmployeSupprimeDto(int EmployeId, bool Desactive, string? Message = null);

public record DefinirRoleEmployeRequest(int EmployeId, int? RoleId);

/// <summary>
/// Record equality compares PermissionIds by list reference, not by contents.
/// </summary>
public record DefinirExceptionsRequest(int EmployeId, IReadOnlyList<int> PermissionIds);

public record PermissionActionDto(int PermissionId, string Action, string Libelle);
