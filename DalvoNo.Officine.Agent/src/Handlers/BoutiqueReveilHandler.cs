using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Handler <c>boutique.reveil</c> — demande une synchronisation boutique immédiate, sans attendre la prochaine
/// échéance du minuteur. Le handler se borne à armer le signal du synchroniseur boutique.
/// </summary>
public class BoutiqueReveilHandler : IAgentHandler
{
    private readonly BoutiqueSynchroniseur _synchroniseur;

    public BoutiqueReveilHandler(BoutiqueSynchroniseur synchroniseur)
    {
        _synchroniseur = synchroniseur;
    }

    public string Methode => "boutique.reveil";

    /// <summary>
    /// Returns at once with "ok"; the sync itself runs later on the synchronizer's side, so the
    /// reply does not mean it has finished.
    /// </summary>
    public Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Only arms the signal, so repeated calls before the next pass are expected to add no
        // extra work.
        _synchroniseur.DemanderPasseImmediate();
        return Task.FromResult<object?>("ok");
    }
}
