namespace DalvoNo.Portal.Contracts;

/// <summary>
/// Forme attendue des réponses d'erreur de l'API.
/// </summary>
public record ApiErreur(
    string Raison,
    string? Message = null,
    string? DateExpiration = null);
