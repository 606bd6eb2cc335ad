using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Statistiques.Stock;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>stats.stockPeremption</c>. Le point du stock à la demande, via le
/// <b>même</b> <see cref="StockRepository"/> que la page portail
/// <c>Statistiques → Stock &amp; péremption</c>
/// (<c>GetKpisAsync</c> / <c>GetPeremptionAsync</c> / <c>GetRupturesAsync</c> /
/// <c>GetDormantsAsync</c>, exécutées en parallèle) + la synthèse formatée par
/// <see cref="StockSynthese.Construire"/>.
///
/// <para>
/// Le seuil « proche » (jours) vient des paramètres (défaut 90 j) ; le détail
/// de péremption est tronqué à <c>PlafondLots</c> (200) lots.
/// </para>
/// </summary>
public class StatsStockPeremptionHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private const int PlafondLots = 200;

    public StatsStockPeremptionHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "stats.stockPeremption";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var repo = new StockRepository(_dbFactory);
        // The four queries run in parallel on separate contexts; a failing one contributes empty
        // data instead of aborting the whole report.
        var kpisT = StatsAgentCommun.Sur(() => repo.GetKpisAsync(ct), new StockKpis());
        var peremT = StatsAgentCommun.Sur(() => repo.GetPeremptionAsync(ct), new List<LotPeremption>());
        var ruptT = StatsAgentCommun.Sur(() => repo.GetRupturesAsync(ct), new List<RuptureLigne>());
        var dormT = StatsAgentCommun.Sur(() => repo.GetDormantsAsync(ct), new List<DormantLigne>());
        await Task.WhenAll(kpisT, peremT, ruptT, dormT);
        var kpis = kpisT.Result;
        var perem = peremT.Result;
        var rupt = ruptT.Result;
        var dorm = dormT.Result;

        // The synthesis sees every lot, while only the detail list below is capped, so the text
        // counts can exceed the 200 listed lots.
        var synthese = StatsSyntheseMapper.Construire(() => StockSynthese.Construire(kpis, perem, rupt, dorm));

        int seuil = ParametresCache.Current.SeuilProchePeremptionJours;
        // A zero or negative setting falls back to 90 days, so the reported threshold is always
        // positive.
        if (seuil <= 0) seuil = 90;

        return new StockPeremptionStatsDto(
            kpis.ValeurCout, kpis.ValeurVente, kpis.NbReferences,
            kpis.ValeurPerimes, kpis.ValeurProchePeremption, kpis.NbRuptures,
            SeuilJours: seuil,
            DetailPeremption: perem.Take(PlafondLots).Select(l => new StockLotPeremptionDto(
                l.Produit, l.Lot, DateOnly.FromDateTime(l.Expiration), l.JoursRestants,
                l.Qte, l.Valeur, l.EstPerime)).ToList(),
            NbPerimes: perem.Count(l => l.EstPerime),
            NbProches: perem.Count(l => !l.EstPerime),
            Ruptures: rupt.Select(r => new RuptureStockDto(
                r.Produit, r.QteStock, r.Velocite, r.UnitesVendues30J, r.PointReappro)).ToList(),
            Dormants: dorm.Select(d => new DormantStockDto(
                d.Produit, d.QteStock, d.Valeur,
                d.DerniereVente.HasValue ? DateOnly.FromDateTime(d.DerniereVente.Value) : null)).ToList(),
            Synthese: synthese);
    }
}
