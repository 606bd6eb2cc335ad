using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Traitement d'une méthode appelée sur l'agent.</summary>
public interface IAgentHandler
{
    /// <summary>
    /// Identifier the agent uses to route a call to this handler, e.g. "vignettes.importer".
    /// </summary>
    string Methode { get; }

    /// <summary>
    /// The returned object is sent back to the caller; null is an allowed result.
    /// </summary>
    Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct);
}
