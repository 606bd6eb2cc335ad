/*
 * Handles the "commandeClient.statut" agent method, which changes the status of one client order
 * line. It reads the payload and checks that the employee has the "Update" permission on
 * "CentraleCommandes". It then runs the status write through Idempotence, keyed by the request's
 * OperationId. The write maps the mobile status to the desktop status, goes through
 * CommandeRepository under the employee's ambient context, and returns the order line id.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Bascule du statut d'une ligne d'attente client, soumise à la permission
/// de mise à jour sur CentraleCommandes. La logique est celle de
/// <c>CommandeRepository</c>, à l'identique du poste.
/// </summary>
public class CommandeClientStatutHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public CommandeClientStatutHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "commandeClient.statut";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null payload becomes "", which makes Deserialize throw a JsonException. A literal JSON
        // null deserializes to null and raises the ArgumentException instead.
        var demande = JsonSerializer.Deserialize<CommandeClientStatutRequest>(requete.PayloadJson ?? "", DalvoNo.Portal.Contracts.WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour commandeClient.statut.");
        // The permission is checked before the idempotent block, so a replayed operation is
        // refused too when the employee lacks the right.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "CentraleCommandes", "Update", ct, true);
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
        {
            // The employee context lasts only as long as this using scope inside the lambda.
            using var _ = AmbianceEmploye.Definir((int?)requete.EmployeId);
            var repo = new CommandeRepository(() => _dbFactory());
            await repo.SetCommandeClientStatutAsync(demande.CommandeClientId, CentraleMappage.VersStatutClientPoste(demande.Statut));
            return demande.CommandeClientId;
        }, ct);
    }
}
