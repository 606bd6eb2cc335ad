namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>A quota plan.</summary>
public record AdminQuotaPlanDto(int Id, string Nom);

/// <summary>Available filter values for the audit log.</summary>
public record AdminAuditListesDto(
    IReadOnlyList<string> Actions,
    IReadOnlyList<string> Entites);
