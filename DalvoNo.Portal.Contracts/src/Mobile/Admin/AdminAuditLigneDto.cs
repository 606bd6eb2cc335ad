namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>An audit log line.</summary>
public record AdminAuditLigneDto(
    long Id,
    DateTime QuandUtc,
    string? Utilisateur,
    string? Role,
    string Action,
    string Entite,
    string EntiteId,
    string? AdresseIp,
    string? Details);
