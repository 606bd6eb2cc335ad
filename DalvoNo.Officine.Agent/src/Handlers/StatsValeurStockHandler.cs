/*
 * Returns a snapshot of stock value for "stats.valeurStock" and ignores the request payload
 * entirely. A failed query gives an empty dimension list and zero references instead of an error.
 * A synthesis is attached, or null if it fails or is empty.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.ValeurStock;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Lecture seule : valeur du stock, ponctuelle (non bornée par
/// période — c'est une photo du stock restant).
/// </summary>
public class StatsValeurStockHandler : IAgentHandler
{
    public string Methode => "stats.valeurStock";

    private readonly Func<AppDbContext> _dbFactory;

    public StatsValeurStockHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var repo = new ValeurStockRepository(_dbFactory);
        // The tuple fallback is deconstructed like a real result, so the code below runs unchanged
        // on failure.
        var (dimensions, nbReferences) = await StatsAgentCommun.Sur(
            () => repo.GetValeurAsync(ct), (new List<ValeurStockDimension>(), 0));

        var synthese = StatsSyntheseMapper.Construire(() =>
            ValeurStockSynthese.Construire(dimensions, nbReferences));

        return new ValeurStockStatsDto(
            nbReferences,
            dimensions.Select(d => new ValeurStockDimensionDto(
                d.Titre, d.Total, d.Medicament, d.Parapharmacie, d.Ingredients)).ToList(),
            synthese);
    }
}
