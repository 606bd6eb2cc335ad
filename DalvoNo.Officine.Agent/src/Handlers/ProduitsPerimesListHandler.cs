/*
 * Serves the "produitsPerimes.list" agent method by passing the request to
 * JournauxPertes.ListerAsync. It differs from the damaged-products handler only in method name,
 * entity type and key.
 */
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Source "agent" des produits périmés.</summary>
public class ProduitsPerimesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public ProduitsPerimesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "produitsPerimes.list";

    public Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct) =>
        JournauxPertes.ListerAsync<SortieProduitsPerimesSet>(_dbFactory, requete, "produits-perimes", ct);
}
