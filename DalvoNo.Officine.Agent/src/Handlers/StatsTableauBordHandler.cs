/*
 * Builds the Statistics dashboard for the agent method "stats.tableauBord". It reads optional
 * bounds from the payload and turns them into date keys. It then starts nine repository queries at
 * once; eight of them go through StatsAgentCommun.Sur, which returns an empty default on any
 * exception. Once all have finished, a synthesis is built from the results, and everything is
 * mapped into one StatsTableauBordDto with the leaderboard capped at MaxVendeurs.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Statistiques.Dashboard;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

public static class StatsSyntheseMapper
{
    /// <summary>
    /// Any exception from the rules delegate or from the conversion gives null, so a failed
    /// synthesis leaves the response without one instead of failing it.
    /// </summary>
    public static SyntheseStatDto? Construire(Func<Modules.Statistiques.Synthese.SyntheseResultat> regles)
    {
        try { return VersDto(regles()); }
        catch { return null; }
    }

    public static SyntheseStatDto? VersDto(Modules.Statistiques.Synthese.SyntheseResultat resultat)
    {
        // A null or empty result also gives null, so the DTO never carries an empty synthesis.
        if (resultat is null || resultat.EstVide) return null;
        return new SyntheseStatDto(
            resultat.Constats.Select(c => new ConstatStatDto(c.Niveau.ToString(), c.Texte)).ToList(),
            resultat.Recommandations.Select(r => new RecommandationStatDto(r.Prioritaire, r.Texte)).ToList());
    }
}

/// <summary>
/// Lecture seule : tableau de bord Statistiques (KPI, graphiques, leaderboard, répartitions).
/// </summary>
public class StatsTableauBordHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    /// <summary>
    /// Cap on leaderboard lines sent back; applied with Take after the query, not inside it.
    /// </summary>
    private const int MaxVendeurs = 50;

    public StatsTableauBordHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "stats.tableauBord";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var req = StatsAgentCommun.Lire(requete, () => new StatsTableauBordRequest(null, null));

        var aujourdHui = DateTime.Today;
        // This default start is the first of January of the current year, unlike
        // StatsAgentCommun.Periode, which starts on the first of the current month.
        var duLocal = (req.Du?.ToDateTime(TimeOnly.MinValue) ?? new DateTime(aujourdHui.Year, 1, 1)).Date;
        var auLocal = (req.Au?.ToDateTime(TimeOnly.MinValue) ?? aujourdHui).Date;

        // A null from ClampDuBi keeps the requested start, and any exception is swallowed so the
        // unclamped start is used.
        try { duLocal = FormuleOfficine.ClampDuBi(duLocal)?.Date ?? duLocal; }
        catch { }

        var du = StatistiquesRepository.DateKey(duLocal);
        var au = StatistiquesRepository.DateKey(auLocal);

        var repo = new StatistiquesRepository(_dbFactory);

        // Each call starts its query right away, so all of them run concurrently and are only
        // awaited together below.
        var kpisT = StatsAgentCommun.Sur(() => repo.GetKpisAsync(du, au, ct), new DashboardKpis());
        var caT = StatsAgentCommun.Sur(() => repo.GetCAAsync(du, au, Granularite.Mois, ct), new SerieResultat());
        var margeT = StatsAgentCommun.Sur(() => repo.GetMargeAsync(du, au, Granularite.Mois, ct), new SerieResultat());
        var canauxT = StatsAgentCommun.Sur(() => repo.GetRepartitionCanalAsync(du, au, ct), new List<RepartitionCanal>());
        var catsT = StatsAgentCommun.Sur(() => repo.GetRepartitionCategorieAsync(du, au, ct), new List<RepartitionCategorie>());
        var leaderT = StatsAgentCommun.Sur(() => repo.GetLeaderboardAsync(du, au, Mesure.CA, ct), new List<LeaderboardLigne>());
        var fournT = StatsAgentCommun.Sur(() => repo.GetRepartitionFournisseurAsync(du, au, 10, ct), new List<Modules.Statistiques.VenteFournisseurRow>());
        var instT = StatsAgentCommun.Sur(() => repo.GetInstancesEnAttenteAsync(du, au, ct), new Modules.Statistiques.Shared.InstancesEnAttenteCa());
        // Not wrapped in Sur, so how a failure here is handled is up to UgVenduesMapper.LireAsync.
        var ugT = UgVenduesMapper.LireAsync(() => repo.GetUgVenduesAsync(du, au, ct));

        // The .Result reads below come after this, so they do not block.
        await Task.WhenAll(kpisT, caT, margeT, canauxT, catsT, leaderT, fournT, instT, ugT);

        var kpis = kpisT.Result;
        // Null point lists become empty lists so the Select calls in the DTO mapping cannot throw.
        var ca = caT.Result.Points ?? new List<SeriePoint>();
        var marge = margeT.Result.Points ?? new List<SeriePoint>();
        var canaux = canauxT.Result;
        var cats = catsT.Result;
        var leader = leaderT.Result;

        // Passing voirMarges: true means the synthesis always takes margins into account for this
        // endpoint.
        var synthese = StatsSyntheseMapper.Construire(() =>
            Modules.Statistiques.Dashboard.StatistiquesDashboardSynthese.Construire(
                kpis, ca, marge, canaux, cats, leader,
                duLocal, auLocal, DateTime.Today, voirMarges: true));

        // Null labels and seller names are sent as empty strings.
        return new StatsTableauBordDto(
            DateOnly.FromDateTime(duLocal),
            DateOnly.FromDateTime(auLocal),
            new TableauBordKpisDto(kpis.CA, kpis.Marge, kpis.CoutAchat,
                kpis.Unites, kpis.NbVentes, kpis.NbLignes),
            ca.Select(p => new TableauBordPointDto(p.Cle, p.Label ?? "", p.Valeur)).ToList(),
            marge.Select(p => new TableauBordPointDto(p.Cle, p.Label ?? "", p.Valeur)).ToList(),
            canaux.Select(c => new TableauBordRepartitionDto(c.Canal, c.CA, c.Marge, c.NbVentes)).ToList(),
            cats.Select(c => new TableauBordRepartitionDto(c.Categorie, c.CA, c.Marge, c.NbVentes)).ToList(),
            leader.Take(MaxVendeurs).Select(l => new TableauBordVendeurDto(
                l.Rang, l.EmployeId, l.Nom ?? "", l.CA, l.Marge, l.Unites, l.NbVentes, l.NbLignes)).ToList(),
            synthese,
            fournT.Result.Select(f => new FournisseurVenteStatDto(
                f.Fournisseur, f.CA, f.CoutAchat, f.NbVentes, f.EstAutres)).ToList(),
            new InstancesEnAttenteStatDto(instT.Result.Nb, instT.Result.Montant),
            ugT.Result);
    }
}
