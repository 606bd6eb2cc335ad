/*
 * Four agent handlers answer the statistics methods stats.benefice, stats.achats, stats.dettes and
 * stats.stock. Each one reads an optional JSON payload, builds a repository from the injected
 * context factory, and runs its queries through Sur with a fallback value. It then builds a
 * synthesis through StatsSyntheseMapper and maps the repository rows to portal DTOs. The achats
 * and stock handlers start several queries without awaiting them, then await Task.WhenAll before
 * reading Result. Handlers keep only their factories, so no state is shared between requests.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Statistiques.Benefice;
using DalvoNo.Modules.Statistiques.DettesFournisseurs;
using DalvoNo.Modules.Statistiques.RepartitionAchats;
using DalvoNo.Modules.Statistiques.StockFournisseur;
using DalvoNo.Modules.Statistiques.StockNonPaye;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using StatsAgentHandlers = DalvoNo.Officine.Agent.Handlers.StatsHandlerOutils;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>stats.benefice — bénéfice mensuel CA/achat/majoration pour <see cref="BeneficeStatsRequest"/>.Annee.</summary>
public class StatsBeneficeHandler : IAgentHandler
{
    /// <summary>
    /// Context factory handed to each repository built inside ExecuterAsync, so every request gets
    /// a fresh repository.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;
    private readonly ChifaDbFactory _chifaDb;

    public StatsBeneficeHandler(Func<AppDbContext> dbFactory, ChifaDbFactory chifaDb)
    {
        _dbFactory = dbFactory;
        _chifaDb = chifaDb;
    }

    public string Methode => "stats.benefice";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty payload, or JSON that deserializes to null, becomes a request with Annee null,
        // which the next line turns into the current year.
        var req = string.IsNullOrWhiteSpace(requete.PayloadJson)
            ? new BeneficeStatsRequest(null)
            : JsonSerializer.Deserialize<BeneficeStatsRequest>(requete.PayloadJson, WireJson.Options) ?? new BeneficeStatsRequest(null);
        var annee = req.Annee ?? DateTime.Today.Year;
        // The CHIFA factory is passed as a delegate rather than as a created instance, so the
        // repository itself decides when to call Creer.
        var repo = new BeneficeRepository(_dbFactory, () => _chifaDb.Creer());

        var lignesBrutes = await StatsAgentHandlers.Sur(() => repo.GetBeneficeMensuelAsync(annee, ct), []);
        // The repository mixes the yearly total row with the monthly rows. If no total row comes
        // back, as with the empty fallback, a blank one is made instead, labelled "TOTAL 2024"
        // when annee is 2024, so the synthesis always receives a non-null total.
        var total = lignesBrutes.FirstOrDefault(m => m.IsTotal) ?? new BeneficeMois { IsTotal = true, Mois = $"TOTAL {annee}" };
        // Only non-total rows are sent as monthly DTOs, so the total never appears as a thirteenth
        // month.
        var lignes = lignesBrutes.Where(m => !m.IsTotal).ToList();

        var synthese = StatsSyntheseMapper.Construire(() =>
            BeneficeSynthese.Construire(lignes, total, annee, DateTime.Today));

        return new BeneficeStatsDto(
            annee,
            lignes.Select(m => new BeneficeMoisStatDto(m.Annee, m.MoisNum, m.CaGlobal, m.Achat, m.Majoration)).ToList(),
            synthese);
    }
}

/// <summary>stats.achats — répartition des achats sur [du, au] (journal + par type/fournisseur/mois).</summary>
public class StatsAchatsHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsAchatsHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "stats.achats";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var req = string.IsNullOrWhiteSpace(requete.PayloadJson)
            ? new StatsPeriodeRequest(null, null)
            : JsonSerializer.Deserialize<StatsPeriodeRequest>(requete.PayloadJson, WireJson.Options) ?? new StatsPeriodeRequest(null, null);
        var (du, au) = StatsAgentHandlers.Periode(req);
        // The type, supplier and month queries take DateKey values, while the journal total below
        // takes the raw DateTime bounds.
        var duKey = RepartitionAchatsRepository.DateKey(du);
        var auKey = RepartitionAchatsRepository.DateKey(au);
        var repo = new RepartitionAchatsRepository(_dbFactory);

        // These four tasks are started without being awaited so that they run concurrently.
        var typesT = StatsAgentHandlers.Sur(() => repo.GetParTypeAsync(duKey, auKey, ct), []);
        var fournT = StatsAgentHandlers.Sur(() => repo.GetParFournisseurAsync(duKey, auKey, ct), []);
        var moisT = StatsAgentHandlers.Sur(() => repo.GetParMoisAsync(duKey, auKey, ct), []);
        // The explicit decimal? type argument lets null serve as the fallback, and the async
        // lambda lifts the query result into that nullable type.
        var journalT = StatsAgentHandlers.Sur<decimal?>(async () => await repo.GetTotalJournalAsync(du, au, ct), null);
        // Every task is finished after this line, so the Result reads below return at once instead
        // of blocking.
        await Task.WhenAll(typesT, fournT, moisT, journalT);

        var synthese = StatsSyntheseMapper.Construire(() =>
            RepartitionAchatsSynthese.Construire(typesT.Result, fournT.Result, moisT.Result, du, au, DateTime.Today, journalT.Result));

        return new RepartitionAchatsStatsDto(
            DateOnly.FromDateTime(du),
            DateOnly.FromDateTime(au),
            typesT.Result.Select(t => new AchatTypeStatDto(t.Type, t.Net, t.Tva, t.Qte)).ToList(),
            fournT.Result.Select(f => new AchatFournisseurStatDto(f.Rang, f.Fournisseur, f.Net, f.Qte)).ToList(),
            moisT.Result.Select(m => new AchatMoisStatDto(m.Annee, m.MoisNum, m.Net)).ToList(),
            synthese);
    }
}

/// <summary>stats.dettes — dettes fournisseurs.</summary>
public class StatsDettesHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsDettesHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "stats.dettes";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The payload is ignored because supplier debts take no period or year.
        var repo = new DettesFournisseursRepository(_dbFactory);
        var dettes = await StatsAgentHandlers.Sur(() => repo.GetDettesAsync(ct), []);
        // The synthesis and the DTO lines are both built from the same dettes list, so their
        // figures stay consistent.
        var synthese = StatsSyntheseMapper.Construire(() => DettesFournisseursSynthese.Construire(dettes));
        var lignes = dettes.Select(d => new DetteFournisseurStatDto(d.Rang, d.Fournisseur, d.Dette, d.TotalAchats, d.TotalPaye)).ToList();
        return new DettesFournisseursStatsDto(lignes, synthese);
    }
}

/// <summary>stats.stock — Stock Fournisseur + Stock Non Payé (consultation actuelle, pas de période).</summary>
public class StatsStockHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsStockHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "stats.stock";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Each repository is created inside its own lambda, and both queries run concurrently
        // until the WhenAll.
        var stockT = StatsAgentHandlers.Sur(() => new StockFournisseurRepository(_dbFactory).GetStockParFournisseurAsync(ct), []);
        var nonPayeT = StatsAgentHandlers.Sur(() => new StockNonPayeRepository(_dbFactory).GetStockNonPayeParFournisseurAsync(ct), []);
        await Task.WhenAll(stockT, nonPayeT);

        // Two separate syntheses are built, one for each list, because the stock DTO carries them
        // as distinct fields.
        var syntheseStock = StatsSyntheseMapper.Construire(() => StockFournisseurSynthese.Construire(stockT.Result));
        var syntheseNonPaye = StatsSyntheseMapper.Construire(() => StockNonPayeSynthese.Construire(nonPayeT.Result));

        return new StockStatsDto(
            stockT.Result.Select(s => new StockFournisseurStatDto(
                s.Fournisseur, s.StockGlob, s.TotalBl, s.TotalFact, s.TotFMed, s.TotFPara, s.TotBMed, s.TotBPara,
                s.NbU, s.NbBl, s.NbBMed, s.NbBPara, s.NbFMed, s.NbFPara)).ToList(),
            nonPayeT.Result.Select(n => new StockNonPayeStatDto(
                n.Fournisseur, n.ValeurStockAchat, n.Dette, n.StockNonPaye, n.QteStock)).ToList(),
            syntheseStock,
            syntheseNonPaye);
    }
}
