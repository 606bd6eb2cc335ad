using System.Text.Json;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.ChiffreAffaire;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Helpers statiques du handler stats (période par défaut, repli tolérant).</summary>
internal static class StatsHandlerHelpers
{
    /// <summary>Applique le défaut poste aux bornes absentes de la requête.</summary>
    public static (DateTime Du, DateTime Au) Periode(DateOnly? du, DateOnly? au)
    {
        var today = DateTime.Today;
        // Missing bounds default to the first of the current month and today, so a request on 17
        // March with no dates covers 1 March to 17 March; both bounds are midnight, and no check
        // ensures Du is not after Au.
        return ((du ?? new DateOnly(today.Year, today.Month, 1)).ToDateTime(TimeOnly.MinValue).Date,
                (au ?? DateOnly.FromDateTime(today)).ToDateTime(TimeOnly.MinValue).Date);
    }

    /// <inheritdoc cref="Periode(DateOnly?, DateOnly?)"/>
    public static (DateTime Du, DateTime Au) Periode(StatsPeriodeRequest req) => Periode(req.Du, req.Au);

    /// <summary>
    /// [FR] Évalue une requête source ; en cas d'erreur renvoie <paramref name="repli"/>
    /// (rendu dégradé tolérant d'une source indisponible).<br/>
    /// [EN] Evaluates a source query; on error returns <paramref name="repli"/>
    /// (degraded rendering tolerant of an unavailable source).
    /// </summary>
    public static async Task<T> Sur<T>(Func<Task<T>> f, T repli)
    {
        // The bare catch swallows every exception, including OperationCanceledException from ct,
        // so a cancelled query also yields the fallback instead of aborting the request.
        try { return await f(); } catch { return repli; }
    }
}

/// <summary>
/// [FR] Handler <c>stats.ventes</c> : agrège les sources PG dévolues mobile
/// (période comme le poste ; en-attente ; unités vendues) en <see cref="VentesStatsDto"/>.<br/>
/// [EN] <c>stats.ventes</c> handler: aggregates the mobile-devolved PG sources
/// (period like the post; pending; units sold) into <see cref="VentesStatsDto"/>.
/// </summary>
public class StatsVentesHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    /// <summary>Handler stats sur la fabrique de contextes.</summary>
    public StatsVentesHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <inheritdoc />
    public string Methode => "stats.ventes";

    /// <inheritdoc />
    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null or empty payload, or the JSON literal null, falls back to a request with both
        // bounds absent, which then takes the month-to-date default.
        var req = JsonSerializer.Deserialize<StatsPeriodeRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson,
                      DalvoNo.Portal.Contracts.WireJson.Options)
                  ?? new StatsPeriodeRequest(null, null);

        var repo = new ChiffreAffaireRepository(_dbFactory);
        var (du, au) = StatsHandlerHelpers.Periode(req);
        var duKey = ChiffreAffaireRepository.DateKey(du);
        var auKey = ChiffreAffaireRepository.DateKey(au);

        // Product rows are capped at 200; the returned total is passed separately to the summary
        // and the response, so it may exceed the sum of the listed rows.
        var produitsT = StatsHandlerHelpers.Sur<(List<ProduitCaRow> Rows, decimal TotalCa)>(
                               () => repo.GetParProduitAsync(duKey, auKey, 200, ct),
                               (new List<ProduitCaRow>(), 0m));
        var moisT = StatsHandlerHelpers.Sur(() => repo.GetParMoisAsync(duKey, auKey, ct), new List<MoisCaRow>());
        var joursT = StatsHandlerHelpers.Sur(() => repo.GetParJourAsync(duKey, auKey, ct), new List<JourCaRow>());
        var heuresT = StatsHandlerHelpers.Sur(() => repo.GetParHeureAsync(duKey, auKey, ct), new List<HeureCaRow>());
        var fournT = StatsHandlerHelpers.Sur<(List<FournisseurCaRow> Rows, decimal Total)>(
                               () => repo.GetParFournisseurAsync(duKey, auKey, ct), (new List<FournisseurCaRow>(), 0m));
        var instT = StatsHandlerHelpers.Sur(() => repo.GetInstancesEnAttenteAsync(duKey, auKey, ct),
                           new Modules.Statistiques.Shared.InstancesEnAttenteCa());
        var ugT = UgVenduesMapper.LireAsync(() => repo.GetUgVenduesAsync(duKey, auKey, ct));

        // All seven queries are started before this await and run concurrently; each builds on the
        // same repository, so each source must tolerate parallel use of contexts from the factory.
        // Reading .Result below is only valid after this line.
        await Task.WhenAll(produitsT, moisT, joursT, heuresT, fournT, instT, ugT);

        // The summary gets DateTime.Today again rather than a shared value, so a request
        // straddling midnight may see a different day than the period default.
        var synth = StatsSyntheseMapper.Construire(() => ChiffreAffaireSynthese.Construire(
            produits: produitsT.Result.Rows, totalCa: produitsT.Result.TotalCa, mois: moisT.Result,
            jours: joursT.Result, heures: heuresT.Result, fournisseurs: fournT.Result.Rows,
            du, au, aujourdhui: DateTime.Today));

        return new VentesStatsDto(
            DateOnly.FromDateTime(du), DateOnly.FromDateTime(au),
            produitsT.Result.Rows.Select(p => new ProduitCaStatDto(p.Rang, p.Produit, p.CA, p.Qte)).ToList(),
            moisT.Result.Select(m => new MoisCaStatDto(m.Annee, m.MoisNum, m.CA)).ToList(),
            joursT.Result.Select(j => new JourSemaineCaStatDto(j.JourSemaine, j.Jour, j.CaGlobal,
                j.VentesLibres, j.Conventions, j.Cnas, j.Casnos, j.CaBl, j.CaFacture)).ToList(),
            heuresT.Result.Select(h => new HeureCaStatDto(h.Heure, h.CA)).ToList(),
            fournT.Result.Rows.Where(f => f.Total != 0m)
                .Select(f => new FournisseurCaStatDto(f.Fournisseur, f.Annee, f.MoisNum, f.Total)).ToList(),
            synth, produitsT.Result.TotalCa,
            fournT.Result.Rows.Where(f => f.Vendu != 0m || f.CoutVendu != 0m)
                .Select(f => new FournisseurVenteMoisStatDto(f.Fournisseur, f.Annee, f.MoisNum, f.Vendu, f.CoutVendu)).ToList(),
            new InstancesEnAttenteStatDto(instT.Result.Nb, instT.Result.Montant),
            ugT.Result);
    }
}
