namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Liste paginée des comptes clients.</summary>
public record AdminClientListeDto(int NbEnAttente, AdminPage<AdminClientLigneDto> Page);

/// <summary>Fiche d'un poste pour l'admin.</summary>
public record AdminClientPosteDto(
    Guid Id, string NomPc, string? MachineId, AdminStatutPoste Statut,
    bool Licencie, bool Retire, string? AppVersion,
    DateTime CreeLeUtc, DateTime? VuLeUtc);
