/*
 * Answers the "dashboard.get" agent command by decoding a DashboardRequest and building a
 * DashboardMobileDto from it. The request's period is resolved to start and end bounds and their
 * date keys. Eleven queries are then started together: most run through one
 * StatistiquesRepository, and the freshness and open-instance counts each open their own context
 * from the factory. Once every task has completed, the results are copied into mobile DTOs. The
 * static builder takes the context factory as an argument, so it can be called without a handler
 * instance.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Dashboard;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;
public class DashboardHandler : IAgentHandler
{
    // JSON du dashboard : le serializer du contrat (WireJson).
    private static readonly JsonSerializerOptions JsonOptions = WireJson.Options;

    /// <summary>
    /// A context factory is stored rather than a context, so each query below can open its own
    /// context while they run at the same time.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;

    public DashboardHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "dashboard.get";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null payload becomes an empty string, which the JSON deserializer rejects with its own
        // exception; a payload of the literal null deserializes to null and reaches the
        // ArgumentException instead.
        var demande = JsonSerializer.Deserialize<DashboardRequest>(requete.PayloadJson ?? "", JsonOptions)
            ?? throw new ArgumentException("Charge utile absente pour dashboard.get.");
        return await ConstruireAsync(_dbFactory, demande, ct);
    }

    /// <summary>
    /// Agrège le tableau de bord en requêtes parallélisées (KPI, CA, marge,
    /// canal, catégorie, leaderboard, fraîcheur, instances ouvertes,
    /// fournisseurs, instances en attente, unités vendues). Partagé avec
    /// l'hôte (commande <c>dashboard.get</c>).
    /// </summary>
    public static async Task<DashboardMobileDto> ConstruireAsync(Func<AppDbContext> dbFactory, DashboardRequest demande, CancellationToken ct)
    {
        // The repository queries are filtered by date keys derived from the bounds, while the
        // returned DTO carries the resolved bounds themselves.
        var (du, au) = PeriodeResolver.Resoudre(demande);
        var kDu = PeriodeResolver.DateKey(du);
        var kAu = PeriodeResolver.DateKey(au);
        var granularite = Mapper(demande.Granularite);

        // The lambda defers to the factory, so the repository obtains contexts the same way as the
        // two local queries.
        var repo = new StatistiquesRepository(() => dbFactory());
        // Tasks are started without being awaited one by one, so the queries overlap; awaiting
        // each here would run them one after another.
        var tKpis = repo.GetKpisAsync(kDu, kAu, ct);
        var tCA = repo.GetCAAsync(kDu, kAu, granularite, ct);
        var tMarge = repo.GetMargeAsync(kDu, kAu, granularite, ct);
        var tCanal = repo.GetRepartitionCanalAsync(kDu, kAu, ct);
        var tCategorie = repo.GetRepartitionCategorieAsync(kDu, kAu, ct);
        var tLeaderboard = repo.GetLeaderboardAsync(kDu, kAu, Mesure.Marge, ct);
        var tFraicheur = LireFraicheurAsync(dbFactory, ct);
        var tInstances = CompterInstancesOuvertesAsync(dbFactory, ct);
        // Top fournisseurs de la période.
        var tFournisseurs = repo.GetRepartitionFournisseurAsync(
            kDu, kAu, top: 10, ct);
        // Instances en attente de CA sur la période.
        var tEnAttente = repo.GetInstancesEnAttenteAsync(kDu, kAu, ct);
        // Unités vendues par GU.
        var tUg = UgVenduesMapper.LireAsync(() => repo.GetUgVenduesAsync(kDu, kAu, ct));

        // Every .Result read below happens after this await, so none of them blocks; if any query
        // fails, this await rethrows and no DTO is built.
        await Task.WhenAll(tKpis, tCA, tMarge, tCanal, tCategorie, tLeaderboard, tFraicheur, tInstances, tFournisseurs, tEnAttente, tUg);

        // Channel, category and supplier rows all become RepartitionMobileDto, with the supplier
        // name used as the display label.
        return new DashboardMobileDto(
            du, au,
            Mapper(tKpis.Result),
            Mapper(tCA.Result),
            Mapper(tMarge.Result),
            tCanal.Result.Select(r => new RepartitionMobileDto(r.Display, r.CA, r.Marge, r.NbVentes, r.Pct)).ToList(),
            tCategorie.Result.Select(r => new RepartitionMobileDto(r.Display, r.CA, r.Marge, r.NbVentes, r.Pct)).ToList(),
            tLeaderboard.Result.Select(l => new LeaderboardLigneMobileDto(l.Rang, l.EmployeId, l.Nom, l.CA, l.Marge, l.Unites, l.NbVentes, l.TauxMarge)).ToList(),
            tFraicheur.Result,
            tInstances.Result,
            tFournisseurs.Result.Select(f => new RepartitionMobileDto(f.Fournisseur, f.CA, f.Marge, f.NbVentes, f.Pct)).ToList(),
            new InstancesEnAttenteStatDto(tEnAttente.Result.Nb, tEnAttente.Result.Montant),
            tUg.Result);
    }

    /// <summary>
    /// Nombre d'instances chifa ouvertes (non réglées), comptées en temps
    /// réel, non bornées par la période. Source : projection
    /// <c>SortieVenteChifaSet</c>.
    /// </summary>
    private static async Task<int> CompterInstancesOuvertesAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        await using var db = dbFactory();
        return await db.Set<SortieVenteChifaSet>()
            .AsNoTracking()
            .CountAsync(s => s.IsInstance && !s.IsInstanceReglee, ct);
    }

    private static async Task<FraicheurDto> LireFraicheurAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        await using var db = dbFactory();
        // Pending recompute entries are counted first, and the oldest enqueue time is queried only
        // when that count is non-zero, so Min never runs over an empty queue. The two reads are
        // separate queries, so the queue can change between them. The returned DTO also carries
        // the current UTC time as the moment of reading.
        var file = db.AnalyticsRecomputeQueue.AsNoTracking();
        var enAttente = await file.CountAsync(ct);
        DateTime? plusAncien = enAttente == 0 ? null : await file.MinAsync(q => q.EnqueuedAt, ct);
        return new FraicheurDto(enAttente, plusAncien, DateTime.UtcNow);
    }

    /// <summary>
    /// Field-for-field copy with no computation; ratios such as average ticket and margin rate come
    /// precomputed.
    /// </summary>
    private static KpisMobileDto Mapper(DashboardKpis k)
        => new(k.CA, k.Marge, k.CoutAchat, k.Unites, k.NbVentes, k.NbLignes, k.TicketMoyen, k.TauxMarge, k.LignesParVente);

    private static SerieMobileDto Mapper(SerieResultat s)
        => new(s.Nom,
               s.Points.Select(p => new SeriePointMobileDto(p.Cle, p.Label, p.Valeur)).ToList(),
               s.Total, s.Min, s.Max, s.Moyenne);

    /// <summary>
    /// Granularité mobile -> celle du socle (mêmes niveaux).
    /// </summary>
    private static Granularite Mapper(GranulariteMobile g) => g switch
    {
        GranulariteMobile.Trimestre => Granularite.Trimestre,
        GranulariteMobile.Jour => Granularite.Jour,
        GranulariteMobile.Semaine => Granularite.Semaine,
        GranulariteMobile.Mois => Granularite.Mois,
        GranulariteMobile.Annee => Granularite.Annee,
        _ => Granularite.Jour,
    };
}
