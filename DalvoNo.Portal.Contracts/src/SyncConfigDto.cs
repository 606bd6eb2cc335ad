namespace DalvoNo.Portal.Contracts;

/// <summary>
/// Réponse GET /api/postes/sync-config. Coordonnées du basic-auth à utiliser
/// lors des appels de synchronisation côté site.
/// </summary>
public record SyncConfigDto(string ApiUrl, string Username, string Password);
