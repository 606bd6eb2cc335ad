namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Une ligne de la liste des employés du magasin.
/// </summary>
/// <param name="Id">Identifiant Employes.</param>
/// <param name="Nom">Nom de famille.</param>
/// <param name="Prenom">Prénom.</param>
/// <param name="Telephone">Téléphone (nullable distant).</param>
/// <param name="Email">Email (nullable distant).</param>
/// <param name="DateEmbauche">Date d'embauche (nullable distante).</param>
/// <param name="SalaireDeBase">Salaire horaire courant.</param>
/// <param name="Actif">Salarié en activité (false = parti/inactif).</param>
/// <param name="RoleId">Rôle affecté au compte Windows lié (sémantique FK).</param>
/// <param name="RoleNom">Nom du rôle (PRE / ASS_PRE / etc.).</param>
/// <param name="PinDefini">Un PIN a été défini pour cet employé.</param>
/// <param name="NbExceptions">Nombre d'exceptions de permission ACCORDEE sur CE magasin.</param>
public record EmployeResumeDto(
    int Id,
    string Nom,
    string Prenom,
    string? Telephone,
    string? Email,
    DateOnly? DateEmbauche,
    decimal SalaireDeBase,
    bool Actif,
    int? RoleId,
    string? RoleNom,
    bool PinDefini,
    int NbExceptions);

/// <summary>
/// Détail d'un employé (pour l'écran de détail).
/// </summary>
/// <param name="Id">Identifiant Employes.</param>
/// <param name="Nom">Nom de famille.</param>
/// <param name="Prenom">Prénom.</param>
/// <param name="Sexe">Sexe.</param>
/// <param name="DateNaissance">Date de naissance (nullable).</param>
/// <param name="DateEmbauche">Date d'embauche.</param>
/// <param name="SalaireDeBase">Salaire horaire courant.</param>
/// <param name="Adresse">Adresse postale.</param>
/// <param name="Telephone">Téléphone.</param>
/// <param name="Email">Email.</param>
/// <param name="Nss">NSS (nullable).</param>
/// <param name="Npi">NPI dans le poste (nullable).</param>
/// <param name="Observations">Observations libres (nullable).</param>
/// <param name="Actif">Salarié en activité.</param>
/// <param name="RoleId">Rôle du compte lié.</param>
/// <param name="RoleNom">Nom du rôle.</param>
/// <param name="PinDefini">Un PIN a été défini.</param>
/// <param name="CongesPris">Congés pris au cours de l'année en cours (en jours).</param>
/// <param name="ReliquatConges">Reliquat de congé de l'année en cours (en jours, peut être négatif).</param>
/// <param name="ExceptionsPermissionIds">IDs des permissions en exception ACCORDEE sur ce magasin.</param>
public record EmployeDetailDto(
    int Id,
    string Nom,
    string Prenom,
    SexeMobile Sexe,
    string? DateNaissance,
    DateOnly? DateEmbauche,
    decimal SalaireDeBase,
    string? Adresse,
    string? Telephone,
    string? Email,
    string? Nss,
    string? Npi,
    string? Observations,
    bool Actif,
    int? RoleId,
    string? RoleNom,
    bool PinDefini,
    decimal CongesPris,
    decimal ReliquatConges,
    IReadOnlyList<int> ExceptionsPermissionIds);

/// <summary>
/// Paramètres de recherche de la liste des employés.
/// </summary>
/// <param name="Q">Recherche libre sur nom / prénom (optionnelle).</param>
/// <param name="InactifsInclus">true = inclure aussi les salariés inactifs.</param>
public record EmployesListRequest(
    string? Q = null,
    bool InactifsInclus = true);
