/*
 * Builds the permission catalogue that the admin screen turns into checkboxes. After the
 * Employes/Read guard, it loads every catalogue row and groups the rows by resource. It keeps only
 * screens and actions that Personnel accepts, attaches their labels, and sorts the groups by
 * label.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// permissions.catalogue — Gestion poste admin : catalogue permissions groupé par écran,
/// avec libellés FR. Le mobile appelle ça pour afficher l'UI des checkboxes.
/// </summary>
public class PermissionsCatalogueHandler : IAgentHandler
{
    private Func<AppDbContext> _dbFactory;

    public PermissionsCatalogueHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "permissions.catalogue";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Employes", "Read", ct);
        // The context is opened only after the guard call has completed.
        using var ctx = _dbFactory();
        var brutes = await ctx.PermissionCatalog.AsNoTracking()
            .Select(p => new { p.Id, p.Resource, p.Action })
            .ToListAsync(ct);

        // Grouping and filtering run in memory on the materialised rows, so the Personnel helpers
        // are plain method calls. If a known screen has rows but none of its actions are relevant,
        // it ends up with an empty list and is dropped below.
        var groupes = brutes.GroupBy(p => p.Resource)
            .Where(g => Personnel.EstEcranConnu(g.Key))
            .Select(g => new PermissionGroupeDto(
                g.Key,
                Personnel.Libelle(g.Key),
                Actions: [.. g.Where(p => Personnel.ActionPertinente(g.Key, p.Action))
                          .Select(p => new PermissionActionDto(p.Id, p.Action, Personnel.LibelleAction(g.Key, p.Action)))]))
            .Where(g => g.Actions.Count > 0)   // masque les écrans sans aucune action pertinente
            .OrderBy(g => g.Libelle, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new CataloguePermissionsDto(groupes);
    }
}
