/*
 * Answers the "employes.list" agent request by reading an optional JSON payload, checking the
 * caller's Read permission on Employes, and querying employees without change tracking. It can
 * filter to active employees or by a case-insensitive search, then returns summaries with active
 * employees first, sorted by name.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// employes.list — Liste des employés.
/// </summary>
public class EmployesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public EmployesListHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "employes.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        EmployesListRequest req;
        // A missing or empty payload, or JSON that deserializes to null, falls back to no search
        // text with inactive employees included.
        if (!string.IsNullOrEmpty(requete.PayloadJson))
        {
            req = JsonSerializer.Deserialize<EmployesListRequest>(requete.PayloadJson, WireJson.Options)
                ?? new EmployesListRequest(null, true);
        }
        else
        {
            req = new EmployesListRequest(null, true);
        }

        // The permission check runs before the context is created, so the query only starts once
        // the check returns.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Employes", "Read", ct: ct);

        using var db = _dbFactory();

        IQueryable<EmployeSet> requeteEmployes = db.Set<EmployeSet>().AsNoTracking();

        // Sans InactifsInclus, on n'expose que les employés actifs.
        if (!req.InactifsInclus)
            requeteEmployes = requeteEmployes.Where(e => e.Actif);

        var q = Personnel.Nettoyer(req.Q);
        if (q is not null)
        {
            // Backslash is escaped first so the escapes added for % and _ are not doubled. For
            // example, "a_b" becomes "%a\_b%", which matches a literal underscore anywhere in the
            // field.
            var motif = $"%{q.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_")}%";
            requeteEmployes = requeteEmployes.Where(e =>
                EF.Functions.ILike(e.Nom, motif) ||
                EF.Functions.ILike(e.Prenom, motif) ||
                (e.Telephone != null && EF.Functions.ILike(e.Telephone, motif)));
        }

        // Descending on Actif puts active employees first. The last field counts each employee's
        // permission rows inside the same query. The PIN flag is true only for a non-null,
        // non-empty code.
        return await requeteEmployes
            .OrderByDescending(e => e.Actif)
            .ThenBy(e => e.Nom)
            .ThenBy(e => e.Prenom)
            .Select(e => new EmployeResumeDto(
                e.Id,
                e.Nom,
                e.Prenom,
                e.Telephone,
                e.Email,
                e.DateEmbauche.HasValue ? DateOnly.FromDateTime(e.DateEmbauche.Value) : (DateOnly?)null,
                e.SalaireDeBase,
                e.Actif,
                e.RoleId,
                e.Role != null ? e.Role.Nom : null,
                e.CodePIN != null && e.CodePIN != "",
                db.EmployeePermissions.Count(p => p.UserId == e.Id)))
            .ToListAsync(ct);
    }
}
