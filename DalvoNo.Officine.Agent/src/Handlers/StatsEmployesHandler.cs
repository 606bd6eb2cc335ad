/*
 * Answers the "stats.employes" agent request with a per-employee report for a period. After
 * reading the parameters and converting the period bounds to integer date keys, it starts six
 * repository queries: sales mix matrix, hourly productivity, cross-selling, profit per employee,
 * near-expiry sales totals and near-expiry line details. Each query gets an empty list as its
 * default. The six are awaited together, a summary is built from five of them, and all six are
 * mapped into one DTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.EmployesProfond;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using df = DalvoNo.Officine.Agent.Handlers.StatsHandlerOutils;

namespace DalvoNo.Officine.Agent.Handlers;

public class StatsEmployesHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsEmployesHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "stats.employes";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var p = df.Lire(requete);
        var (du, au) = df.Periode(p);
        // The repository's DateKey converts both bounds, since every query below filters on
        // integer keys.
        int duKey = EmployesProfondRepository.DateKey(du), auKey = EmployesProfondRepository.DateKey(au);
        var repo = new EmployesProfondRepository(_dbFactory);

        // All six tasks exist before the single await, so the queries overlap, and their .Result
        // values are read only after Task.WhenAll has completed.
        var matriceT = df.Sur(() => repo.GetMatriceAsync(duKey, auKey, ct), new List<MatriceEmploye>());
        var heuresT = df.Sur(() => repo.GetProductiviteHoraireAsync(duKey, auKey, ct), new List<HeureStat>());
        var crossT = df.Sur(() => repo.GetCrossSellAsync(duKey, auKey, ct), new List<CrossSellEmploye>());
        var benefT = df.Sur(() => repo.GetBeneficeParEmployeAsync(duKey, auKey, ct), new List<EmployeBarre>());
        var perempT = df.Sur(() => repo.GetCaProchePeremptionParEmployeAsync(duKey, auKey, ct), new List<EmployeBarre>());
        var procheT = df.Sur(() => repo.GetProchePeremptionDetailAsync(duKey, auKey, ct), new List<ProchePeremptionEmploye>());
        await Task.WhenAll(matriceT, heuresT, crossT, benefT, perempT, procheT);

        // The summary receives the matrix, hours, cross-sell, profit and near-expiry detail lists;
        // the per-employee near-expiry totals feed only the DTO.
        var synthese = StatsSyntheseMapper.Construire(
            () => EmployesProfondSynthese.Construire(matriceT.Result, heuresT.Result, crossT.Result,
                benefT.Result, procheT.Result, true));

        // Each employee's near-expiry detail is capped at 60 lines, while CaTotal and NbLignes are
        // passed as the repository gave them, not recounted from the capped list. An Expiration
        // equal to default(DateTime) is sent as null rather than as 1 January of year 1.
        return new EmployesProfondStatsDto(
            DateOnly.FromDateTime(du), DateOnly.FromDateTime(au),
            matriceT.Result.Select(m => new MatriceEmployeDto(m.Employe, m.CaMedicament, m.CaParapharmacie, m.CaIngredient)).ToList(),
            heuresT.Result.Select(h => new HeureProductiviteDto(h.Heure, h.CA, h.NbVentes)).ToList(),
            crossT.Result.Select(x => new CrossSellEmployeDto(x.Employe, x.NbVentes, x.NbMixtes)).ToList(),
            benefT.Result.Select(b => new EmployeBarreDto(b.EmployeId, b.Employe, b.Valeur, b.ValeurSecondaire)).ToList(),
            perempT.Result.Select(b => new EmployeBarreDto(b.EmployeId, b.Employe, b.Valeur, b.ValeurSecondaire)).ToList(),
            synthese,
            procheT.Result.Select(e => new ProchePeremptionEmployeDto(
                e.Employe, e.CaTotal, e.NbLignes,
                e.Produits.Take(60).Select(l => new ProchePeremptionLigneDto(
                    l.Produit, l.Lot, l.Expiration == default ? null : DateOnly.FromDateTime(l.Expiration),
                    DateOnly.FromDateTime(l.DateVente), l.JoursAvantPeremption, l.Quantite, l.CA)).ToList())).ToList());
    }
}
