namespace DalvoNo.Portal.Contracts.Mobile;

// Repeats PermissionActionDto of Mobile/MobileEmployesContrats.cs, which is kept (3 arguments, used by the agent).
#if DOUBLON_HORS_BUILD
/// <summary>Une action de permission (ex: "creer", "modifier") avec son libellé.</summary>
public record PermissionActionDto(string Action, string Libelle);
#endif

/// <summary>Un groupe de permissions par ressource (ex: "Employes" avec créer/modifier/...).</summary>
public record PermissionGroupeDto(
    string Resource, string Libelle,
    IReadOnlyList<PermissionActionDto> Actions);

/// <summary>Le catalogue complet des permissions disponibles.</summary>
public record CataloguePermissionsDto(IReadOnlyList<PermissionGroupeDto> Groupes);

/// <summary>Un rôle avec son nom et ses permissions (ids).</summary>
public record RoleDto(
    int Id, string Nom, int Effectif,
    IReadOnlyList<int> PermissionIdsAccordes,
    bool EstParDefaut = false);

/// <summary>L'utilisateur enregistre un rôle : créer (Id null) ou modifier (Id renseigné).</summary>
public record EnregistrerRoleRequest(
    int? Id, string Nom,
    IReadOnlyList<int>? PermissionIds = null);

/// <summary>Supprimer un rôle.</summary>
public record SupprimerRoleRequest(int RoleId);

/// <summary>Confirmation d'une suppression de rôle.</summary>
public record RoleSupprimeDto(int RoleId);
