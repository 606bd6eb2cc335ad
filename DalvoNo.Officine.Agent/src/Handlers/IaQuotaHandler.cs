/*
 * Answers "ia.quota" by reading the AI quota through PortalIaClient and returning its quota and
 * used counts in mobile form, or null when no quota comes back.
 */
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

public class IaQuotaHandler : IAgentHandler
{
    private readonly PortalIaClient _ia;

    public IaQuotaHandler(PortalIaClient ia) => _ia = ia;

    public string Methode => "ia.quota";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var quota = await _ia.LireQuotaAsync(ct);
        return quota is null ? null : new QuotaIaMobileDto(quota.Quota, quota.Utilise);
    }
}
