using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary><c>sessions.ouvertes</c> : les sessions d'encaissement encore ouvertes, une par poste.</summary>
public class SessionsOuvertesHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;
    public SessionsOuvertesHandler(Func<AppDbContext> dbFactory) => this.dbFactory = dbFactory;
    public string Methode => "sessions.ouvertes";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        using var db = dbFactory();
        return await db.Set<SessionSet>().AsNoTracking()
            .Where(s => s.DateCloture == null)
            .OrderBy(s => s.DateOuverture)
            .Select(s => new SessionOuverteDto(s.Id, s.PosteSet != null ? s.PosteSet.NomCaisse : "",
                s.DateOuverture, s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : "Admin"))
            .ToListAsync(ct);
    }
}
