using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Contexte de l'employé utilisé par l'app mobile : identité + rôle + permissions effectives.
/// Le client mobile s'en sert pour adapter l'affichage (afficher/masquer boutons et sections).
/// </summary>
/// <param name="EmployeSetId">Id de l'employé</param>
/// <param name="NomComplet">Identité affichée</param>
/// <param name="Role">Rôle applicatif portail (peut être null)</param>
/// <param name="EstAdmin">Vrai si l'employé est admin (accès complet)</param>
/// <param name="Permissions">Catalogue effectif des permissions</param>
public record EmployeContexteDto(
    int? EmployeSetId,
    string? NomComplet,
    string? Role,
    bool EstAdmin,
    IReadOnlyList<PermissionMobileDto> Permissions)
{
    /// <summary>
    /// Vrai si l'employé a la permission demandée. Les admins retournent toujours true.
    /// </summary>
    public bool Peut(string resource, string action) =>
        EstAdmin || Permissions.Any(p =>
            string.Equals(p.Resource, resource, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(p.Action, action, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Réponse au déverrouillage : contexte de l'employé et date d'expiration (UTC).
/// </summary>
public record DeverrouillageResponse(EmployeContexteDto Employe, DateTime ExpireLeUtc);

/// <summary>
/// Indique si l'appareil doit afficher le clavier de déverrouillage.
/// </summary>
public record PinRequisResponse(bool Requis, EmployeContexteDto Contexte);
