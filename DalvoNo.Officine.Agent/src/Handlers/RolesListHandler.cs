/*
 * Lists every role for the admin screen with its granted permission ids and the number of
 * employees assigned to it. Three no-tracking queries load the roles sorted by name, the granted
 * role-permission pairs, and the employee counts per role. Their results are joined in memory on
 * role id.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// roles.list — Gestion poste admin : liste des rôles avec leurs permissions
/// accordées + nombre d'employés affectés.
/// </summary>
public class RolesListHandler : IAgentHandler
{
    private Func<AppDbContext> _dbFactory;

    public RolesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "roles.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Employes", "Read", ct);
        using var ctx = _dbFactory();

        var roles = await ctx.Roles.AsNoTracking()
            .OrderBy(r => r.Nom)
            .Select(r => new { r.Id, r.Nom, r.EstParDefaut })
            .ToListAsync(ct);

        // Rows with Granted false are filtered out here, so to the caller such a permission looks
        // the same as one never assigned.
        var grants = await ctx.RolePermissions.AsNoTracking()
            .Where(rp => rp.Granted)
            .Select(rp => new { rp.RoleId, rp.PermissionId })
            .ToListAsync(ct);

        // Employees whose RoleId is null are excluded, so they count toward no role.
        var effectifs = await ctx.Set<EmployeSet>().AsNoTracking()
            .Where(e => e.RoleId != null)
            .GroupBy(e => e.RoleId!.Value)
            .Select(g => new { RoleId = g.Key, Nb = g.Count() })
            .ToListAsync(ct);

        // Each role scans both lists. A role with no employees gets 0 through the null fallback. A
        // role holding three employees and grants for permissions 5 and 9 yields Effectif 3 and
        // [5, 9].
        var resultat = roles.Select(r => new RoleDto(
            r.Id,
            r.Nom,
            Effectif: effectifs.FirstOrDefault(e => e.RoleId == r.Id)?.Nb ?? 0,
            PermissionIdsAccordes: [.. grants.Where(g => g.RoleId == r.Id).Select(g => g.PermissionId)],
            EstParDefaut: r.EstParDefaut)).ToList();

        return resultat;
    }
}
