/*
 * Closes or reopens one stock entry for an administrator. After the permission check, the toggle
 * runs inside idempotence keyed on operation id, method name and employee id. The toggle first
 * confirms the entry exists and then calls the static ClotureEntrees methods with a fresh context
 * factory. It rereads the closure date to build the result.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Modules.Stock.Cloture;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// entree.cloturer (mode Serveur) : bascule le drapeau CLOTURÉE d'une entrée.
/// ClotureEntrees.CloturerAsync / ReouvrirAsync sont statiques, agnostiques SignalR — le handler
/// vit donc dans Officine.Agent.
/// </summary>
public class EntreeCloturerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence) : IAgentHandler
{
    public string Methode => "entree.cloturer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<EntreeClotureRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour entree.cloturer.");
        await GardePermission.ExigerAdministrateurAsync(dbFactory, requete.EmployeId, ct);

        return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => BasculerAsync(demande, ct), ct);
    }

    private async Task<EntreeClotureResultatDto> BasculerAsync(EntreeClotureRequest demande, CancellationToken ct)
    {
        // This lookup context is disposed before ClotureEntrees opens its own.
        await using (var chercheDb = dbFactory())
            if (!await chercheDb.Set<EntreeSet>().AnyAsync(e => e.Id == demande.EntreeId, ct))
                throw new ErreurMetierException("entree_introuvable", "Cette entrée n'existe plus.");

        // When Cloturer is true the entry is closed, and when false it is reopened. The single id
        // is passed as a one-element array and the returned count is kept.
        int touchees = demande.Cloturer
            ? await ClotureEntrees.CloturerAsync(() => dbFactory(), [demande.EntreeId], ct)
            : await ClotureEntrees.ReouvrirAsync(() => dbFactory(), [demande.EntreeId], ct);
        // The date is read after the toggle, so it reflects the new state.
        var date = await ClotureEntrees.DateClotureAsync(() => dbFactory(), demande.EntreeId, ct);
        // The changed flag is true only when the count is above zero, so a call that reports zero
        // rows gives false.
        return new EntreeClotureResultatDto(demande.EntreeId, date, touchees > 0);
    }
}
