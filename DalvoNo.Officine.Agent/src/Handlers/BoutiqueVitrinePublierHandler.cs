using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Handler <c>boutique.vitrine.publier</c> — demande une publication immédiate de la vitrine, en dehors du cycle
/// périodique du pousseur. Le handler se borne à armer le signal du <see cref="VitrinePusher"/>.
/// </summary>
public class BoutiqueVitrinePublierHandler : IAgentHandler
{
    private readonly VitrinePusher _pousseur;

    public BoutiqueVitrinePublierHandler(VitrinePusher pousseur)
    {
        _pousseur = pousseur;
    }

    public string Methode => "boutique.vitrine.publier";

    /// <summary>
    /// Replies "ok" as soon as the signal is armed, not after the storefront has been published.
    /// </summary>
    public Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Only arms the pusher's signal; the publication follows outside this request.
        _pousseur.DemanderPousseeImmediate();
        return Task.FromResult<object?>("ok");
    }
}
