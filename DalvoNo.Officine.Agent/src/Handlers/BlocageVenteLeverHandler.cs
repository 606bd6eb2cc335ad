/*
 * Lifts a sale block by id. The payload is read and the caller must be an administrator. The
 * repository call then runs inside idempotence, keyed on operation id, method name and employee
 * id.
 */
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Modules.Produits.Blocages;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// blocageVente.lever (mode Serveur) : lève un blocage de vente par son id.
/// </summary>
public class BlocageVenteLeverHandler(Func<AppDbContext> dbFactory, Idempotence idempotence) : IAgentHandler
{
    public string Methode => "blocageVente.lever";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<BlocageVenteLeverRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour blocageVente.lever.");
        await GardePermission.ExigerAdministrateurAsync(dbFactory, requete.EmployeId, ct);

        return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
        {
            // A false result from LeverAsync becomes the business error blocage_introuvable.
            if (!await new BlocagesVenteRepository(() => dbFactory()).LeverAsync(demande.Id, ct))
                throw new ErreurMetierException("blocage_introuvable", "Ce blocage n'existe plus (levé entre-temps).");
            // The cast gives the lambda an object result, since the anonymous type cannot be
            // named.
            return (object)new { id = demande.Id, levee = true };
        }, ct);
    }
}
