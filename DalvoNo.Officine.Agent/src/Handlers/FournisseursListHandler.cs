/*
 * Returns every supplier as a FournisseurDto with id, name and balance, sorted by name.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Fournisseurs (référentiel) pour l'app terrain, triés par nom.
/// </summary>
public class FournisseursListHandler(Func<AppDbContext> dbFactory) : IAgentHandler
{
    public string Methode => "fournisseurs.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        using var db = dbFactory();
        // The query runs without change tracking and is projected, so it selects only those three
        // fields.
        return await db.Set<FournisseurSet>().AsNoTracking()
            .OrderBy(f => f.Nom)
            .Select(f => new FournisseurDto(f.Id, f.Nom, f.Solde))
            .ToListAsync(ct);
    }
}
