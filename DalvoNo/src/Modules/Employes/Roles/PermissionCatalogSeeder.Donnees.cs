using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Roles;

public sealed partial class PermissionCatalogSeeder
{
    /// <summary>
    /// Une donnée déjà visible de tous (<see cref="DonneesDejaVisibles"/>) dont le droit de lecture
    /// vient d'être créé reste ouverte : chaque rôle sans ligne pour ce droit le reçoit.
    /// </summary>
    private static async Task OuvrirDonneesDejaVisiblesAsync(DbContext db, List<PermissionCatalogSet> nouvelles)
    {
        var ids = nouvelles
            .Where(c => c.Action == "Read" && DonneesDejaVisibles.Contains(c.Resource, StringComparer.OrdinalIgnoreCase))
            .Select(c => c.Id).ToList();
        if (ids.Count == 0) return;
        var roles = await db.Set<RoleSet>().AsNoTracking().Select(r => r.Id).ToListAsync();
        var posees = (await db.Set<RolePermissionSet>().AsNoTracking()
            .Where(rp => ids.Contains(rp.PermissionId)).Select(rp => new { rp.RoleId, rp.PermissionId })
            .ToListAsync()).Select(rp => (rp.RoleId, rp.PermissionId)).ToHashSet();
        var nouveaux = ids.SelectMany(p => roles.Where(r => !posees.Contains((r, p)))
            .Select(r => new RolePermissionSet { RoleId = r, PermissionId = p, Granted = true })).ToList();
        if (nouveaux.Count == 0) return;
        await db.Set<RolePermissionSet>().AddRangeAsync(nouveaux);
        await db.SaveChangesAsync();
    }
}
