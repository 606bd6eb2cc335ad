using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>employe.exceptions</c> : modifie UNIQUEMENT les ATTRIBUTIONS PROPRES
/// d'une fiche employe, indépendamment de son rôle de sécurité. Les attributions accordées
/// absentes de la requête sont retirées et retombent sous l'empire du rôle de sécurité.
/// Ne modifie JAMAIS le rôle lui-même (cf. <c>employe.role</c> pour cela).
/// </summary>
public class EmployeExceptionsHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public EmployeExceptionsHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "employe.exceptions";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = System.Text.Json.JsonSerializer.Deserialize<DefinirExceptionsRequest>(
            requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour employe.exceptions.");

        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId,
            "Employes", "ManageSecurity", ct);

        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => DefinirAsync(demande, requete.EmployeId, ct), ct);
    }

    private async Task<IReadOnlyList<int>> DefinirAsync(
        DefinirExceptionsRequest demande, long? employeId, CancellationToken ct)
    {
        // The ambient employee wraps every query and the save, so all of them run under the
        // caller's identity.
        using var _ = AmbianceEmploye.Definir((int?)employeId);
        using var db = _dbFactory();

        await Personnel.ChargerAsync(db, demande.EmployeId, ct);

        // Unknown ids in the request are silently dropped; only catalog ids are kept and returned.
        var connues = await db.PermissionCatalog
            .AsNoTracking()
            .Where(p => demande.PermissionIds.Contains(p.Id))
            .Select(p => p.Id)
            .ToListAsync(ct);

        var actuelles = await db.EmployeePermissions
            .Where(p => p.UserId == demande.EmployeId)
            .ToListAsync(ct);

        // UN SEUL `SaveChangesAsync` à la fin : les suppressions et les ajouts/reprises
        // partagent la même liste suivie, on évite deux allers-retours en base pour rien.
        foreach (var retrait in actuelles.Where(p => p.Granted && !connues.Contains(p.PermissionId)))
            db.EmployeePermissions.Remove(retrait);

        // Adds a granted row for each requested id that has no row at all, so no duplicate row is
        // created per permission.
        foreach (var id in connues.Where(id => actuelles.All(p => p.PermissionId != id)))
            db.EmployeePermissions.Add(new EmployeePermission
            {
                UserId = demande.EmployeId,
                PermissionId = id,
                Granted = true,
            });

        // A requested permission that has a revoked row is flipped back to granted instead of
        // getting a second row.
        foreach (var existante in actuelles.Where(p => connues.Contains(p.PermissionId) && !p.Granted))
            existante.Granted = true;

        await db.SaveChangesAsync(ct);
        // Returns the accepted ids, e.g. a request of 3, 7 and 99 where 99 is not in the catalog
        // returns 3 and 7.
        return connues;
    }
}
