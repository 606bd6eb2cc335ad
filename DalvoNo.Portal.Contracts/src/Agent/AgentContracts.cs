using System;

namespace DalvoNo.Portal.Contracts.Agent;

/// <summary>
/// Etape 1 de l'enregistrement initial d'un agent officine.
/// L'agent envoie son MachineId et le nom du PC, sans credential.
/// </summary>
public record AgentRegisterRequest(string MachineId, string NomPc, string? AgentVersion = null);

/// <summary>
/// Reponse de l'enregistrement initial : cle que l'agent doit conserver
/// pour les authentifications suivantes.
/// </summary>
/// <param name="AgentKey">Cle secrete de l'agent.</param>
/// <param name="PharmacieId">Pharmacie rattachee a l'agent.</param>
/// <param name="NomOfficine">Nom de l'officine.</param>
public record AgentRegisterResponse(
    string AgentKey,
    Guid PharmacieId,
    string NomOfficine);

/// <summary>
/// Etape 2 : authentification de l'agent par sa cle ; le portail retourne un jeton d'acces.
/// </summary>
public record AgentAuthRequest(string MachineId, string AgentKey, string? AgentVersion = null);

/// <summary>
/// Step 2 response. ExpiresInSeconds is the access token's lifetime counted from receipt, so 3600
/// means the agent must authenticate again with its key within an hour.
/// </summary>
public record AgentAuthResponse(string AccessToken, int ExpiresInSeconds, Guid PharmacieId, string NomOfficine);

/// <summary>
/// TelegramBotToken may be null, so the agent must handle a configuration without it.
/// </summary>
public record AgentConfigResponse(string? TelegramBotToken);
