/*
 * Three agent handlers answer statistics requests for treasury, client and supplier balances, and
 * chronic-treatment patients, each selected by its Methode string. The treasury and
 * clients-suppliers handlers start several repository queries at once, each wrapped in df.Sur with
 * an empty fallback value. They wait for all of them, build a synthesis block through
 * StatsSyntheseMapper and copy the results into a wire DTO. The chronic-patients handler runs a
 * single projection query. Only the treasury handler reads a period through df, and the
 * chronic-patients handler parses its own payload.
 */
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Projections;
using DalvoNo.Modules.Statistiques;
using DalvoNo.Modules.Statistiques.ClientsFournisseurs;
using DalvoNo.Modules.Statistiques.Dashboard;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Modules.Statistiques.Tresorerie;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;
using df = DalvoNo.Officine.Agent.Handlers.StatsHandlerOutils;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Reports cash takings, payouts and till-session gaps for the requested period.
/// </summary>
public class StatsTresorerieHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public StatsTresorerieHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;
    /// <summary>
    /// Key the agent uses to route "stats.tresorerie" requests to this handler.
    /// </summary>
    public string Methode => "stats.tresorerie";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var (du, au) = df.Periode(df.Lire(requete));
        var duUtc = df.HeureMurale(du);
        // Moving the end one day past au gives an exclusive upper bound, so the whole of the last
        // day of the period is covered.
        var auUtcExclusive = df.HeureMurale(au.AddDays(1));
        var repo = new TresorerieRepository(_dbFactory);
        // The three queries are started here before any await, so they run concurrently. Each has
        // an empty default (zeroed KPIs or an empty list) passed to df.Sur.
        var kpisT = df.Sur(() => repo.GetKpisAsync(duUtc, auUtcExclusive, ct), new TresorerieKpis());
        var sessionsT = df.Sur(() => repo.GetEcartsSessionAsync(duUtc, auUtcExclusive, ct), new List<EcartSession>());
        var employesT = df.Sur(() => repo.GetEcartsEmployeAsync(duUtc, auUtcExclusive, ct), new List<EcartEmploye>());
        // After WhenAll, the .Result reads below do not block.
        await Task.WhenAll(kpisT, sessionsT, employesT);
        var k = kpisT.Result;
        // The synthesis sees the full session list, while the DTO below keeps only the first 100
        // sessions. The employee list is not capped.
        var b = StatsSyntheseMapper.Construire(() => TresorerieSynthese.Construire(k, sessionsT.Result, employesT.Result));
        return new TresorerieStatsDto(DateOnly.FromDateTime(du), DateOnly.FromDateTime(au),
            k.Encaissements, k.Decaissements, k.EcartTotal, k.Manquants, k.Excedents, k.NbSessions,
            sessionsT.Result.Take(100).Select(s => new EcartSessionDto(
                s.Date, s.Employe, s.Poste, s.Fond, s.Theorique, s.Reel, s.Ecart)).ToList(),
            employesT.Result.Select(e => new EcartEmployeDto(e.Employe, e.NbSessions, e.EcartTotal)).ToList(),
            b);
    }
}

/// <summary>
/// Reports receivables, payables, top balances and supplier due dates. The request payload is never
/// read.
/// </summary>
public class StatsClientsFournisseursHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public StatsClientsFournisseursHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;
    public string Methode => "stats.clientsFournisseurs";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var repo = new ClientsFournisseursRepository(_dbFactory);
        var kpisT = df.Sur(() => repo.GetKpisAsync(ct), new ClientsFournisseursKpis());
        // Both top lists are capped at 30 accounts and the due-date list at 50, so totals come
        // from the KPI query, not from these lists.
        var clientsT = df.Sur(() => repo.GetTopClientsAsync(30, ct), new List<CompteSolde>());
        var fournT = df.Sur(() => repo.GetTopFournisseursAsync(30, ct), new List<CompteSolde>());
        var echeancesT = df.Sur(() => repo.GetEcheancesAsync(50, ct), new List<EcheanceFournisseur>());
        await Task.WhenAll(kpisT, clientsT, fournT, echeancesT);
        var k = kpisT.Result;
        // DateTime.Today is the reference date handed to the synthesis, so results can differ
        // between days for the same data.
        var b = StatsSyntheseMapper.Construire(() => ClientsFournisseursSynthese.Construire(
            k, clientsT.Result, fournT.Result, echeancesT.Result, DateTime.Today));
        return new ClientsFournisseursStatsDto(
            k.TotalCreances, k.NbDebiteurs, k.NbDepassementPlafond, k.TotalDettes, k.NbCrediteurs,
            k.MontantEcheancesDepassees, k.NbEcheancesDepassees,
            clientsT.Result.Select(c => new CompteSoldeDto(c.Nom, c.Solde, c.Plafond, c.Depassement)).ToList(),
            fournT.Result.Select(c => new CompteSoldeDto(c.Nom, c.Solde, c.Plafond, c.Depassement)).ToList(),
            echeancesT.Result.Select(e => new EcheanceFournisseurDto(
                e.Nom, e.Solde, DateOnly.FromDateTime(e.Echeance), e.JoursRetard, e.EstDepassee)).ToList(),
            b);
    }
}

/// <summary>
/// Lists chronic-treatment patients and products for a month, combining the CHIFA database with the
/// main one.
/// </summary>
public class StatsClientsChroniquesHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    private readonly Func<AppDbContext> _dbFactory;
    public StatsClientsChroniquesHandler(ChifaDbFactory chifaDb, Func<AppDbContext> dbFactory)
    { _chifaDb = chifaDb; _dbFactory = dbFactory; }
    public string Methode => "stats.clientsChroniques";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // When deserialization yields null, a request with both fields null is used, so the month
        // and threshold defaults below apply.
        var req = JsonSerializer.Deserialize<ClientsChroniquesRequest>(requete.PayloadJson ?? "", WireJson.Options)
                  ?? new ClientsChroniquesRequest(null, null);
        // With no month given, today is used. For example, Mois 2024-03-15 becomes that date at
        // midnight.
        var asOf = (req.Mois ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue).Date;
        // 60 days is the default threshold passed to the projection query.
        var seuil = req.SeuilJours ?? 60;
        // The repository receives factories rather than contexts, so it decides when to create
        // each context.
        var repo = new ProjectionsChroniquesRepository(() => _chifaDb.Creer(), () => _dbFactory());
        var res = await df.Sur(() => repo.GetClientsChroniquesDuMoisAsync(asOf, seuil, ct),
            new ProjectionsResult());
        // A missing month label becomes an empty string. A missing badge or next due date is sent
        // as null, and due dates are trimmed to DateOnly.
        return new ClientsChroniquesStatsDto(
            res.MoisCourantLabel ?? "", seuil,
            res.Patients.Select(p => new ClientChroniqueDto(
                p.Rang, p.NumAssure, p.RangAd, p.Nom, p.RangBadge?.Text, p.NbProduitsMoisCourant,
                p.ProchaineEcheance.HasValue ? DateOnly.FromDateTime(p.ProchaineEcheance.Value) : null,
                p.Produits, p.Telephone, p.TelephoneFamille, p.ProduitsListe)).ToList(),
            res.Produits.Select(p => new ProduitChroniqueDto(
                p.Rang, p.NumEnr, p.Nom, p.Dci, p.QteMoisCourant, p.NbPatientsMoisCourant)).ToList(),
            res.TotalCourant);
    }
}
