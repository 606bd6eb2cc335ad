using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Santé du poste officine : le process est vivant et la base métier répond.</summary>
public class PingHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    /// <remarks>
    /// <see cref="AppDbContext"/> est résolu à la demande via la fabrique, un contexte neuf par appel.
    /// </remarks>
    public PingHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "ping";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        using AppDbContext db = _dbFactory();
        string nomBase = db.Database.GetDbConnection().Database;
        // A trivial query proves the database answers; a failure propagates to the caller rather
        // than being reported in the response.
        await db.Database.ExecuteSqlRawAsync("SELECT 1", ct);
        return new PingResponse(AgentVersion.Actuelle, DateTime.UtcNow, nomBase);
    }
}
