namespace DalvoNo.Portal.Contracts;

/// <summary>
/// Réponse de l'API après login réussi.
/// <para>
/// <c>AccessToken</c> : JWT à passer dans <c>Authorization: Bearer ...</c>.
/// <c>ExpiresInSeconds</c> : durée de validité en secondes (utile pour
/// planifier un refresh silencieux côté client).
/// </para>
/// </summary>
public record LoginResponse(string AccessToken, int ExpiresInSeconds);
