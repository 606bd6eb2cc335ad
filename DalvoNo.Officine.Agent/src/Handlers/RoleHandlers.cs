/*
 * Handles the agent methods "role.enregistrer" and "role.supprimer". Each handler deserializes the
 * payload and checks the caller's permission on the "RolePermission" resource. It then runs the
 * work through Idempotence keyed on OperationId, inside an AmbianceEmploye scope and a fresh
 * context from the factory. Saving creates or renames the role, saves to obtain its Id, then
 * rewrites its permission matrix restricted to catalog ids. It returns the granted ids and the
 * employee count. Deleting refuses default roles, clears the role from its employees and removes
 * its matrix rows and the role in one save.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Création et renommage d'un rôle <em>avec sa matrice de permissions</em>. Un rôle sans
/// matrice serait un rôle mort — le portail lit <see cref="RoleSet"/>/<see cref="RolePermissionSet"/>.
///
/// Sécurité : l'agent accepte uniquement des <strong>permissions de sa <c>Permission_Catalog</c></strong> ;
/// un identifiant inconnu du catalogue est ignoré.
/// </summary>
public class RoleEnregistrerHandler : IAgentHandler
{
    /// <summary>
    /// Each call to this factory builds a new context, which the work methods dispose through
    /// using.
    /// </summary>
    private readonly Func<AppDbContext> dbFactory;
    private readonly Idempotence idempotence;

    public RoleEnregistrerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        this.dbFactory = dbFactory;
        this.idempotence = idempotence;
    }

    public string Methode => "role.enregistrer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A JSON literal null reaches the ArgumentException. A missing payload becomes an empty
        // string, which JsonSerializer rejects with a JsonException.
        EnregistrerRoleRequest demande = JsonSerializer.Deserialize<EnregistrerRoleRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour role.enregistrer.");

        if (string.IsNullOrWhiteSpace(demande.Nom))
        {
            throw new ErreurMetierException("employe_incomplet", "Le nom du rôle est obligatoire.");
        }
        // An Id of null or 0 means a new role; any other value targets an existing role.
        bool creation = demande.Id is null or 0;
        // The permission check runs before the idempotence wrapper, so a replayed OperationId is
        // still checked. The required action depends on whether this is a creation or an update.
        await GardePermission.ExigerAsync(this.dbFactory, requete.EmployeId, "RolePermission", creation ? "Create" : "Update", ct);

        // The long employee id is cast to int for the idempotence record.
        return await this.idempotence.ExecuterUneFoisAsync(
            requete.OperationId,
            this.Methode,
            requete.EmployeId is { } id ? (int)id : null,
            () => this.EnregistrerAsync(demande, creation, requete.EmployeId, ct),
            ct);
    }

    private async Task<RoleDto> EnregistrerAsync(EnregistrerRoleRequest demande, bool creation, long? employeId, CancellationToken ct)
    {
        // The ambiance scope is disposed when the method returns, after the context, since using
        // declarations dispose in reverse order.
        using var ambiance = AmbianceEmploye.Definir(employeId is null ? null : (int)employeId);
        using AppDbContext db = this.dbFactory();
        string nom = demande.Nom.Trim();

        RoleSet role = creation
            ? new RoleSet()
            : await db.Roles.FirstOrDefaultAsync(r => r.Id == demande.Id, ct)
              ?? throw new ErreurMetierException("role_introuvable", "Ce rôle n'existe plus — rechargez la liste.");

        // The name check ignores case and excludes the role itself. A new role still has Id 0, so
        // it is compared against every existing role.
        if (await db.Roles.AnyAsync(r => r.Id != role.Id && r.Nom.ToLower() == nom.ToLower(), ct))
        {
            throw new ErreurMetierException("role_nom_duplique", "Un rôle porte déjà ce nom.");
        }
        role.Nom = nom;
        if (creation)
        {
            db.Roles.Add(role);
        }
        await db.SaveChangesAsync(ct);   // l'Id du rôle est requis pour la matrice

        // A null PermissionIds leaves the matrix as it is. An empty list removes every row for the
        // role.
        if (demande.PermissionIds is not null)
        {
            await AppliquerMatriceAsync(db, role.Id, demande.PermissionIds, ct);
        }
        // The matrix is read back from the database, so the reply shows what was actually kept
        // after catalog filtering.
        List<int> accordees = await db.RolePermissions.AsNoTracking()
            .Where(rp => rp.RoleId == role.Id && rp.Granted)
            .Select(rp => rp.PermissionId)
            .ToListAsync(ct);
        int nbEmployes = await db.Set<EmployeSet>().AsNoTracking().CountAsync(e => e.RoleId == role.Id, ct);
        return new RoleDto(role.Id, role.Nom, nbEmployes, accordees, role.EstParDefaut);
    }

    /// <summary>
    /// Écrase la matrice du rôle avec le jeu demandé, <em>restreint aux permissions du catalogue</em> :
    /// les lignes hors du jeu retenu sont supprimées, les lignes retenues sont accordées.
    /// </summary>
    private static async Task AppliquerMatriceAsync(AppDbContext db, int roleId, IReadOnlyList<int> souhaitees, CancellationToken ct)
    {
        // Requested ids missing from the catalog are dropped here. Duplicate requested ids
        // collapse to one catalog id.
        List<int> connues = await db.PermissionCatalog.AsNoTracking()
            .Where(p => souhaitees.Contains(p.Id))
            .Select(p => p.Id)
            .ToListAsync(ct);

        List<RolePermissionSet> actuelles = await db.RolePermissions.Where(rp => rp.RoleId == roleId).ToListAsync(ct);

        // Rows outside the retained set are deleted, not set to ungranted. With current rows {1, 2
        // ungranted, 3} and a request for {2, 4} where only 2 is in the catalog, rows 1 and 3 are
        // removed.
        foreach (RolePermissionSet obsolete in actuelles.Where(rp => !connues.Contains(rp.PermissionId)))
        {
            db.RolePermissions.Remove(obsolete);
        }
        // In the same example, the existing ungranted row 2 is switched back to granted.
        foreach (RolePermissionSet activer in actuelles.Where(rp => connues.Contains(rp.PermissionId) && !rp.Granted))
        {
            activer.Granted = true;
        }
        // Only retained ids without any existing row get a new granted row; id 4 gets none because
        // it is not in the catalog.
        foreach (int permissionId in connues.Where(id => actuelles.All(rp => rp.PermissionId != id)))
        {
            db.RolePermissions.Add(new RolePermissionSet { RoleId = roleId, PermissionId = permissionId, Granted = true });
        }

        // This save is separate from the role save above.
        await db.SaveChangesAsync(ct);
    }
}

/// <summary>Suppression d'un rôle : refusée pour un rôle livré ; ses employés perdent le rôle et sa matrice est effacée.</summary>
public class RoleSupprimerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;
    private readonly Idempotence idempotence;

    public RoleSupprimerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        this.dbFactory = dbFactory;
        this.idempotence = idempotence;
    }

    public string Methode => "role.supprimer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        SupprimerRoleRequest demande = JsonSerializer.Deserialize<SupprimerRoleRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour role.supprimer.");

        // Deletion always needs the "Delete" action on "RolePermission", checked again for each
        // replay.
        await GardePermission.ExigerAsync(this.dbFactory, requete.EmployeId, "RolePermission", "Delete", ct);

        return await this.idempotence.ExecuterUneFoisAsync(
            requete.OperationId,
            this.Methode,
            requete.EmployeId is { } id ? (int)id : null,
            () => this.SupprimerAsync(demande.RoleId, requete.EmployeId, ct),
            ct);
    }

    private async Task<RoleSupprimeDto> SupprimerAsync(int roleId, long? employeId, CancellationToken ct)
    {
        using var ambiance = AmbianceEmploye.Definir(employeId is null ? null : (int)employeId);
        using AppDbContext db = this.dbFactory();

        RoleSet role = await db.Roles.FirstOrDefaultAsync(r => r.Id == roleId, ct)
            ?? throw new ErreurMetierException("role_introuvable", "Ce rôle n'existe plus.");

        // Default roles are refused outright, before any employee or matrix row is touched.
        if (role.EstParDefaut)
        {
            throw new ErreurMetierException(
                "role_par_defaut",
                $"« {role.Nom} » est un rôle livré avec l'application : il ne peut pas être supprimé. Vous pouvez le renommer et modifier ses permissions.");
        }

        // The employee query is tracked so the RoleId changes are saved with the deletion below.
        foreach (EmployeSet employe in await db.Set<EmployeSet>().Where(e => e.RoleId == roleId).ToListAsync(ct))
        {
            employe.RoleId = null;   // aucun employé ne garde un rôle disparu
        }
        // La matrice suit le rôle.
        db.RolePermissions.RemoveRange(await db.RolePermissions.Where(rp => rp.RoleId == roleId).ToListAsync(ct));
        db.Roles.Remove(role);
        // This single SaveChangesAsync writes the employee updates, the matrix deletions and the
        // role removal.
        await db.SaveChangesAsync(ct);

        // Only the id of the deleted role is returned.
        return new RoleSupprimeDto(roleId);
    }
}
