// Stand-in for the DalvoNo portal (see Program.cs): its SignalR hub /hubs/officine, which the agent's
// RelayClient connects to. The portal calls "Executer" on the agent; the agent calls back "Repondre"
// and "Heartbeat".
using System.Collections.Concurrent;
using DalvoNo.Portal.Contracts.Agent;
using Microsoft.AspNetCore.SignalR;

namespace Portal;

public sealed class OfficineHub(PortalEtat etat, Pupitre pupitre, ILogger<OfficineHub> logger) : Hub
{
    /// <summary>Connected agents: connection id -> enrolled agent.</summary>
    public static readonly ConcurrentDictionary<string, AgentEnrole> Connectes = new();

    public override async Task OnConnectedAsync()
    {
        var http = Context.GetHttpContext();
        var jeton = http is null ? null : etat.VerifierJeton(Porteur.Lire(http), TypeJeton.Agent);
        var agent = jeton is null ? null : etat.Agent(jeton.Sujet);
        if (agent is null)
        {
            Context.Abort();
            return;
        }
        Connectes[Context.ConnectionId] = agent;
        Console.WriteLine($"Agent connecté : {agent.NomPc} ({agent.NomOfficine}).");
        await base.OnConnectedAsync();
        pupitre.AgentConnecte();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Connectes.TryRemove(Context.ConnectionId, out var agent))
            Console.WriteLine($"Agent déconnecté : {agent.NomPc}{(exception is null ? "" : " — " + exception.Message)}.");
        return base.OnDisconnectedAsync(exception);
    }

    public Task Repondre(AgentResponse reponse)
    {
        var payload = reponse.PayloadHorsBande ? etat.RetirerReponse(reponse.CorrelationId) : reponse.PayloadJson;
        pupitre.Afficher(reponse, payload);
        return Task.CompletedTask;
    }

    public Task Heartbeat(AgentHeartbeat battement)
    {
        if (Connectes.TryGetValue(Context.ConnectionId, out var agent))
            logger.LogDebug("Heartbeat {Poste} (agent {Version}, {Heure:O}).", agent.NomPc, battement.AgentVersion, battement.HeureUtc);
        return Task.CompletedTask;
    }
}
