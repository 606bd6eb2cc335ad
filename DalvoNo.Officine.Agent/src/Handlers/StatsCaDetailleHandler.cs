using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Statistiques.Details;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Détail CA (5 groupes + fournisseurs + stock) — mirroir mobile de
/// <c>/api/stats/ca-detail</c>. On réutilise le repository EXISTANT
/// <see cref="StatsDetailsRepository"/> (2 connexions : pgsql + CHIFA) —
/// empreinte identique au web (3 connexions simultanées par appel, accepté).
/// La synthèse (3 recettes) est injectée en plus, comme le
/// fait le web, mais en <b>source agrégée</b> : la topbar téléphone
/// n'affiche pas encore le CA.
/// </summary>
public class StatsCaDetailleHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly ChifaDbFactory _chifaDb;

    public StatsCaDetailleHandler(Func<AppDbContext> dbFactory, ChifaDbFactory chifaDb)
    {
        _dbFactory = dbFactory;
        _chifaDb = chifaDb;
    }

    public string Methode => "stats.caDetaille";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A request with no payload falls back to an empty period; the resolution of null bounds
        // is left to Periode.
        var req = StatsAgentCommun.Lire(requete, () => new StatsPeriodeRequest(null, null));
        var (du, au) = StatsAgentCommun.Periode(req.Du, req.Au);

        // A new repository is built for each call, so every request opens its own connections
        // through the two factories.
        var repo = new StatsDetailsRepository(_dbFactory, () => _chifaDb.Creer());
        // Les 6 requêtes des deux dashboards, en parallèle : on VEUT les deux
        // resultsets d'un coup (sinon la synthèse reboucle des requêtes déjà
        // faites). 3 connexions au total, comme le web — pas davantage.
        var dataT = StatsAgentCommun.Sur(() => repo.GetCaDetailAsync(du, au, ct),
            new CaDetailResult());
        var stockT = StatsAgentCommun.Sur(() => repo.GetStockDetailAsync(ct),
            new List<CaDetailGroupe>());
        // Both loads run concurrently and each one carries its own fallback, so WhenAll awaits
        // them both and .Result does not block afterwards.
        await Task.WhenAll(dataT, stockT);
        // If the detail load fails, data is an empty CaDetailResult, and the DTO is still built
        // with empty groups and suppliers.
        var data = dataT.Result;
        var stock = stockT.Result;

        // Synthèse — source agrégée. Résilience déjà dans la méthode.
        var synthese = StatsSyntheseMapper.Construire(() => StatsDetailsSynthese.Construire(
            data.Groupes, data.MajorationCnas, stock, du, au, true));

        return new CaDetailleStatsDto(
            DateOnly.FromDateTime(du), DateOnly.FromDateTime(au),
            data.Groupes.Select(VersDto).ToList(), data.MajorationCnas,
            stock.Select(VersDto).ToList(), synthese,
            data.Fournisseurs.Select(l => new CaDetailLigneDto(l.Libelle, l.CA, l.Achat, l.IsTotal)).ToList(),
            new InstancesEnAttenteStatDto(data.InstancesEnAttente.Nb, data.InstancesEnAttente.Montant),
            UgVenduesMapper.VersDto(data.UgVendues));
    }

    /// <summary>
    /// Total rows keep their IsTotal flag so the client can style them; the order of lines is
    /// preserved as returned.
    /// </summary>
    private static CaDetailGroupeDto VersDto(CaDetailGroupe g) =>
        new(g.Titre,
            g.Lignes.Select(l => new CaDetailLigneDto(l.Libelle, l.CA, l.Achat, l.IsTotal)).ToList());
}
