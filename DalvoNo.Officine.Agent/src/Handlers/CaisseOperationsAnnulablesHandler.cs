/*
 * Returns the cash operations of one session that can still be cancelled, in answer to an agent
 * request. The JSON payload is read first, and the employee's permission is checked before any
 * query runs. A new context then loads the newest matching rows, and each row is turned in memory
 * into a DTO carrying a label and a cancellation document.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Handler caisse.operationsAnnulables : filtre `SessionSetId == X &&
/// OperationAnnuleeId == null && !Annulations.Any() && (Montant != 0 || MontantTPE != 0)`,
/// ordre Date desc, limit 200, projection `OperationAnnulableDto` avec libellé
/// `LibelleOperationCaisse.Pour(...)` et annulation
/// `AnnulationOperationCaisse.Document(sortieId, entreesAchatClientSetId)`.
/// Permission "JournalOperationsCaisse" Annuler.
/// </summary>
public class CaisseOperationsAnnulablesHandler : IAgentHandler
{
    /// <summary>
    /// Called once per request, so each call gets its own context, which is disposed at the end of
    /// ExecuterAsync.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;

    public CaisseOperationsAnnulablesHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "caisse.operationsAnnulables";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A payload of JSON null gives an ArgumentException, while empty or malformed text makes
        // the deserializer itself throw.
        var req = JsonSerializer.Deserialize<OperationsAnnulablesRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour caisse.operationsAnnulables.");

        // Runs before the context is opened, so a refused employee never triggers the operations
        // query.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "JournalOperationsCaisse",
            "Annuler", ct, false);

        using var db = _dbFactory();
        // Ordering comes before Take, so it is the 200 most recent operations that are kept, not
        // an arbitrary 200.
        var rows = await db.Set<OperationCaisseSet>().AsNoTracking()
            .Where(o => o.SessionSetId == req.SessionSetId
                        && o.OperationAnnuleeId == null
                        && !o.Annulations.Any()
                        && (o.Montant != 0 || o.MontantTPE != 0))
            .OrderByDescending(o => o.Date)
            .Take(200)
            .Select(o => new
            {
                o.Id,
                o.Date,
                o.Montant,
                o.MontantTPE,
                o.TypeOperationCaisse,
                o.MotifOperationCaisse,
                Client = o.ClientSet != null ? o.ClientSet.Nom + " " + o.ClientSet.Prenom : null,
                o.Observation,
                o.SortieId,
                o.EntreesAchatClientSetId
            })
            .ToListAsync(ct);

        // This step runs on the loaded list, after the query, and a non-null client name is passed
        // to the label as the client flag.
        return rows.Select(o => new OperationAnnulableDto(
                o.Id,
                o.Date,
                LibelleOperationCaisse.Pour(o.TypeOperationCaisse, o.MotifOperationCaisse, o.Montant,
                    o.Client != null, o.SortieId.HasValue, false, false),
                o.Montant,
                o.MontantTPE,
                o.Client,
                o.Observation,
                AnnulationOperationCaisse.Document(o.SortieId, o.EntreesAchatClientSetId)))
            .ToList();
    }
}
