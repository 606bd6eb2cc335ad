using DalvoNo.Core.Security.Models;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Application cote agent des permissions reseau.
///
/// L'agent ouvre sa propre connexion PostgreSQL sans la session Windows de
/// l'application serveur : il ne peut donc pas passer par <c>PermissionGuard</c>
/// (serveur) qui utilise cette identite. La grille des permissions est
/// chargee depuis la base commune (schema app_data) par
/// <see cref="AgentSecurityService"/>, puis appliquee ici avec la <b>meme</b>
/// regle que <see cref="DalvoNo.Core.Security.PermissionService.IsGranted"/>.
///
/// <para><b>Replis au meme sens que le serveur</b> :
/// <list type="bullet">
/// <item>administrateur (-1) : tout ;</item>
/// <item>sans PIN employe configure : le poste ne demande pas de connexion,
/// donc tout est permis ;</item>
/// <item>aucune grille chargeable (base absente ou erreur) : refus — un poste
/// relie n'a pas a fonctionner hors ligne.</item>
/// </list>
/// </para>
/// </summary>
public static class GardePermission
{
    public static async Task ExigerAsync(
        Func<AppDbContext> dbFactory, long? employeId, string resource, string action, CancellationToken ct = default,
        bool sansPinPourLeCompte = false)
    {
        if (!employeId.HasValue)
        {
            // The account-level flag skips the PIN check entirely, so a call without an employee
            // passes even when the station requires sign-in.
            if (sansPinPourLeCompte) return;
            // With no employee and a PIN required, the caller must sign in first; the code differs
            // from a plain refusal so the client can prompt for login.
            if (await PinEmploye.EstRequisAsync(dbFactory, ct))
                throw new AgentPermissionException("employe_requis");
            return;
        }
        // The administrator id -1 bypasses the grid and never triggers a database read.
        if (employeId == -1) return;

        // The cast assumes employee ids fit in an int; a value above int range would wrap
        // silently.
        var grille = await AgentSecurityService.ChargerPermissionsAsync(dbFactory, (int)employeId!.Value, ct);
        // Only rows explicitly granted count, and resource and action match case-insensitively, so
        // "read" and "Read" are the same permission.
        var accorde = grille.Any(p => p.Granted
            && string.Equals(p.Resource, resource, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Action, action, StringComparison.OrdinalIgnoreCase));
        if (!accorde)
            throw new AgentPermissionException("permission_refusee");
    }

    public static async Task ExigerAdministrateurAsync(
        Func<AppDbContext> dbFactory, long? employeId, CancellationToken ct = default)
    {
        // Administrators pass; any other signed-in employee is refused, since no grid grants
        // administrator rights.
        if (employeId == -1) return;
        // Without an employee, only a station that needs no PIN is treated as administrator.
        if (!employeId.HasValue && !await PinEmploye.EstRequisAsync(dbFactory, ct)) return;
        throw new AgentPermissionException("administrateur_requis");
    }

    /// <summary>True si le permission donnee est accordee (sans lever d'erreur).</summary>
    public static async Task<bool> AccordeAsync(
        Func<AppDbContext> dbFactory, long? employeId, string resource, string action, CancellationToken ct = default)
    {
        try
        {
            await ExigerAsync(dbFactory, employeId, resource, action, ct);
            return true;
        }
        catch (AgentPermissionException)
        {
            return false;
        }
    }

    /// <summary>Les totaux financiers des entrees (prix d'achat, valeurs en euros) ne sont
    /// communiques qu'avec la permission TotauxEntrees en lecture. Sans elle l'agent
    /// masque ces totaux, la liste reste consultable.</summary>
    public static Task<bool> VoitTotauxEntreesAsync(
        Func<AppDbContext> dbFactory, long? employeId, CancellationToken ct = default)
        => VoitTotauxAsync(dbFactory, employeId, "TotauxEntrees", ct);

    /// <summary>Les totaux financiers des sorties (prix de vente, recettes) ne sont
    /// communiques qu'avec la permission TotauxSorties en lecture.</summary>
    public static Task<bool> VoitTotauxSortiesAsync(
        Func<AppDbContext> dbFactory, long? employeId, CancellationToken ct = default)
        => VoitTotauxAsync(dbFactory, employeId, "TotauxSorties", ct);

    /// <summary>Resolution d'une ressource de totaux : si la ressource n'est pas
    /// au catalogue des permissions, les totaux restent visibles.</summary>
    private static async Task<bool> VoitTotauxAsync(
        Func<AppDbContext> dbFactory, long? employeId, string ressource, CancellationToken ct)
    {
        // A refusal for any reason, including a missing employee on a PIN station, falls through
        // to the catalog check.
        if (await AccordeAsync(dbFactory, employeId, ressource, "Read", ct))
            return true;

        using var db = dbFactory();
        // Totals stay visible when the resource has no Read entry in the catalog, so an unseeded
        // catalog hides nothing.
        return !await db.Set<PermissionCatalogSet>().AsNoTracking()
            .AnyAsync(c => c.Resource == ressource && c.Action == "Read", ct);
    }
}

/// <summary>
/// Permission refusee cote agent : mappee sur l'enveloppe d'erreur SuperRemote
/// code <c>permission_refusee</c> par <see cref="RequestDispatcher"/>.
/// </summary>
public class AgentPermissionException : Exception
{
    /// <summary>
    /// The message is fixed; only the code tells callers which refusal occurred.
    /// </summary>
    public AgentPermissionException(string codeErreur) : base("Permission refusee.")
        => CodeErreur = codeErreur;

    public string CodeErreur { get; }
}
