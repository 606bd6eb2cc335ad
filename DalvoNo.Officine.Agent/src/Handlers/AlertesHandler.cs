using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Acceuil;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Handler <c>alertes.get</c> — remonte le résumé des alertes opérationnelles du jour pour le tableau de bord mobile.
/// Réutilise <see cref="AcceuilRepository"/> plus deux comptages du Métier local
/// (clients échus, instances CHIFA en attente). Lecture seule.
/// </summary>
public class AlertesHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public AlertesHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "alertes.get";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        return await ConstruireAsync(_dbFactory, ct);
    }

    /// <summary>Construit le résumé des alertes.</summary>
    public static async Task<AlertesMobileDto> ConstruireAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        // Each counting task opens its own context through the factory, so the six queries can run
        // concurrently without sharing one DbContext.
        var depot = new AcceuilRepository(dbFactory);

        // 1) Comptages indépendants du métier local → lancés en parallèle (requêtes lecture seule).
        var tRuptures = depot.CountRupturesAsync(ct);
        var tPeremptions = depot.CountPeremptionsAsync(ct);
        var tRejets = depot.CountRejetsAcorrigerAsync(ct);
        var tFactures = depot.CountFacturesEchuesAsync(ct);
        var tClientsEchus = CompterClientsEchusAsync(dbFactory, ct);
        var tInstancesEchues = CompterInstancesEchuesAsync(dbFactory, ct);

        // Result is read only after WhenAll, so the reads below never block; if any count fails,
        // WhenAll rethrows and no partial summary is returned.
        await Task.WhenAll(tRuptures, tPeremptions, tRejets, tFactures, tClientsEchus, tInstancesEchues);

        // The expiry count yields two figures at once, already expired and close to expiry, which
        // fill two separate fields of the DTO.
        var (perimees, proches) = tPeremptions.Result;

        return new AlertesMobileDto(
            tRuptures.Result,
            perimees,
            proches,
            tRejets.Result,
            tFactures.Result,
            tClientsEchus.Result,
            tInstancesEchues.Result,
            DateTime.UtcNow);
    }

    /// <summary>Clients avec un solde débiteur positif dont l'échéance est dépassée.</summary>
    private static async Task<int> CompterClientsEchusAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        await using var db = dbFactory();
        // Captured into a local so the query compares against one fixed date, strict less-than: a
        // due date of today is not yet overdue.
        DateTime today = DateTime.Today;
        // A client with a zero or credit balance is never counted.
        return await db.Set<ClientSet>().AsNoTracking()
            .CountAsync(c => c.Solde > 0m && c.Echeance < today, ct);
    }

    /// <summary>Factures CHIFA instance : en (re)instance, non réglées et échéance dépassée.</summary>
    private static async Task<int> CompterInstancesEchuesAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        using var db = dbFactory();
        DateTime today = DateTime.Today;
        return await db.Set<SortieVenteChifaSet>().AsNoTracking()
            .CountAsync(s => s.IsInstance
                             && !s.IsInstanceReglee
                             && s.DateEcheance.HasValue
                             && s.DateEcheance.Value < today, ct);
    }
}
