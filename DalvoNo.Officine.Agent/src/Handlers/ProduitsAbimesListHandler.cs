/*
 * Serves the "produitsAbimes.list" agent method by handing the whole request to
 * JournauxPertes.ListerAsync with the damaged-products entity type and the "produits-abimes" key.
 */
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Source "agent" des produits abîmés.</summary>
public class ProduitsAbimesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public ProduitsAbimesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "produitsAbimes.list";

    public Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct) =>
        JournauxPertes.ListerAsync<SortieProduitsAbimesSet>(_dbFactory, requete, "produits-abimes", ct);
}
