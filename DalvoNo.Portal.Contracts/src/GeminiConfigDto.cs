namespace DalvoNo.Portal.Contracts;

/// <summary>
/// Réponse GET /api/postes/ia-config. Permet à l'IA de migration du site de
/// router ses appels via le proxy d'administration au lieu de contacter Google en
/// direct. Le <c>ProxyToken</c> est un secret limité au scope IA.
/// </summary>
public record GeminiConfigDto(string ProxyUrl, string ProxyToken);
