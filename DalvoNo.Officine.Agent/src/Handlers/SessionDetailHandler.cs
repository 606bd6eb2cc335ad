/*
 * Serves the agent method "sessionCaisse.detail": it reads the session id from the JSON payload,
 * checks that the employee may read "JournalCaisses", then loads one cash session and its
 * operations through a fresh context. It returns null for an unknown session. Otherwise it returns
 * the session summary, the newest 200 operations in chronological order, and the full operation
 * count.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

public class SessionDetailHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public SessionDetailHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "sessionCaisse.detail";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty payload makes Deserialize throw a JsonException, while the literal "null"
        // deserializes to null and leads to the ArgumentException.
        var req = JsonSerializer.Deserialize<SessionDetailRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour sessionCaisse.detail.");

        // The permission check runs before any session data is read.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "JournalCaisses", "Read", ct);
        using var db = _dbFactory();

        var session = await db.Set<SessionSet>().AsNoTracking()
            .Where(s => s.Id == req.SessionId)
            .Select(s => new SessionJournalDto(
                s.Id,
                s.PosteSet != null ? s.PosteSet.NomCaisse : null,
                s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : null,
                s.DateOuverture,
                s.DateCloture,
                s.FondCaisse,
                s.MontantTheorique,
                s.DateCloture != null ? s.MontantCloture : null,
                s.DateCloture != null ? s.MontantDifference : null,
                s.Observations))
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (session == null)
            return null;

        // Counted separately because the list below is capped, letting the caller see truncation.
        var ops = await db.Set<OperationCaisseSet>().AsNoTracking()
            .Where(o => o.SessionSetId == req.SessionId)
            .CountAsync(ct)
            .ConfigureAwait(false);

        // Sorting descending before Take keeps the newest rows, so 350 operations give the latest
        // 200 and a count of 350.
        var list = await db.Set<OperationCaisseSet>().AsNoTracking()
            .Where(o => o.SessionSetId == req.SessionId)
            .OrderByDescending(o => o.Date)
            .ThenByDescending(o => o.Id)
            .Take(200)
            .Select(o => new
            {
                o.Id,
                o.Date,
                o.TypeOperationCaisse,
                o.MotifOperationCaisse,
                Client = o.ClientSet != null ? o.ClientSet.Nom + " " + o.ClientSet.Prenom : null,
                Employe = o.EmployeSet != null ? o.EmployeSet.Nom + " " + o.EmployeSet.Prenom : "Admin",
                o.Montant,
                o.MontantTPE,
                o.Observation
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Re-sorted in memory to oldest-first for display, with type and motive turned into
        // strings through interpolation.
        var dtos = list
            .OrderBy(x => x.Date)
            .ThenBy(x => x.Id)
            .Select(x => new OperationCaisseDto(
                x.Id,
                x.Date,
                $"{x.TypeOperationCaisse}",
                $"{x.MotifOperationCaisse}",
                x.Client,
                x.Employe,
                x.Montant,
                x.MontantTPE,
                x.Observation))
            .ToList();

        return new SessionDetailDto(session, dtos, ops);
    }
}
