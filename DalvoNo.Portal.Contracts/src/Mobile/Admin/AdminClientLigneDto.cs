namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>Une ligne de la liste des comptes clients.</summary>
public record AdminClientLigneDto(
    Guid Id, string Nom, string Email, bool EmailConfirme,
    string? Telephone, string? RC,
    AdminStatutPharmacie Statut, int NbPostes, DateTime InscritLeUtc);
