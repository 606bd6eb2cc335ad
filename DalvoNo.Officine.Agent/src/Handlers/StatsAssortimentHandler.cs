/*
 * Answers the "stats.assortiment" agent request with an assortment report for a period. It reads
 * the request parameters and turns the period bounds into integer date keys. It then runs the ABC
 * classification, top-20 products and rotation/margin matrix queries together, each with an empty
 * default result, and maps everything plus a built summary into one DTO. The handler keeps only
 * the context factory, so each call creates its own repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Assortiment;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using df = DalvoNo.Officine.Agent.Handlers.StatsHandlerOutils;

namespace DalvoNo.Officine.Agent.Handlers;

public class StatsAssortimentHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsAssortimentHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "stats.assortiment";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var p = df.Lire(requete);
        var (du, au) = df.Periode(p);
        // Both bounds go through the repository's own DateKey, because every query below takes
        // integer keys rather than dates.
        int duKey = AssortimentRepository.DateKey(du), auKey = AssortimentRepository.DateKey(au);
        var repo = new AssortimentRepository(_dbFactory);

        // The three tasks are started before anything is awaited, so the queries overlap; .Result
        // is read only after Task.WhenAll, so it does not block.
        var abcT = df.Sur(() => repo.GetAbcAsync(duKey, auKey, ct),
            (new AbcKpis(), new List<ProduitAbc>()));
        var topT = df.Sur(() => repo.GetTopProduitsAsync(duKey, auKey, 20, ct), new List<ProduitPerf>());
        var matriceT = df.Sur(() => repo.GetMatriceRotationMargeAsync(duKey, auKey, ct), new List<QuadrantStat>());
        await Task.WhenAll(abcT, topT, matriceT);
        // The ABC query yields a tuple of KPIs and the classified product list, and that list
        // feeds both the Pareto rows and the class B and C totals.
        var (kpis, abc) = abcT.Result;

        var synthese = StatsSyntheseMapper.Construire(
            () => AssortimentSynthese.Construire(kpis, abc, matriceT.Result, topT.Result, true));

        // CaB and CaC are summed over the whole ABC list, not the first 100 rows sent, so with 250
        // classified products the class totals still cover all 250.
        return new AssortimentStatsDto(
            DateOnly.FromDateTime(du), DateOnly.FromDateTime(au),
            kpis.NbA, kpis.NbB, kpis.NbC, kpis.CaA, kpis.CaTotal,
            // Pareto tronqué aux 100 premiers produits.
            abc.Take(100).Select(x => new ProduitAbcDto(x.Produit, x.Categorie, x.CA, x.Marge, x.Classe, x.CumulPct, x.Part)).ToList(),
            topT.Result.Select(x => new ProduitPerfDto(x.Rang, x.Produit, x.CA, x.Marge, x.Unites)).ToList(),
            matriceT.Result.Select(q => new QuadrantStatDto(q.Nom, q.Description, q.NbProduits, q.CA, q.Marge, q.Couleur)).ToList(),
            synthese,
            CaB: abc.Where(x => x.Classe == "B").Sum(x => x.CA),
            CaC: abc.Where(x => x.Classe == "C").Sum(x => x.CA));
    }
}
