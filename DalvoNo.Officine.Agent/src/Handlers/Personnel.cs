/*
 * Maps stored employee fields to mobile contract values and back. It also wraps the label and
 * screen-capability lookups so that their exceptions never reach a handler.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Roles;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Utilitaires partagés des handlers du personnel : noms de ressources,
/// conversions mobile, chargement d'un employé et libellés tolérants aux
/// ressources inconnues.
/// </summary>
internal static class Personnel
{
    internal const string ResEmployes = "Employes";
    internal const string ResRoles = "RolePermission";
    internal const string ActionSecurite = "ManageSecurity";

    /// <summary>
    /// Only Femme maps to Femme; every other value maps to Homme, in both directions.
    /// </summary>
    internal static SexeMobile VersSexe(SexType s) => s == SexType.Femme ? SexeMobile.Femme : SexeMobile.Homme;
    internal static SexType VersSexType(SexeMobile s) => s == SexeMobile.Femme ? SexType.Femme : SexType.Homme;
    /// <summary>
    /// Converting to DateOnly drops the time of day, and converting back gives midnight, so a round
    /// trip loses any time part.
    /// </summary>
    internal static DateOnly? VersDateOnly(DateTime? d) => d.HasValue ? DateOnly.FromDateTime(d.Value) : null;
    internal static DateTime? VersDateTime(DateOnly? d) => d.HasValue ? d.Value.ToDateTime(TimeOnly.MinValue) : null;
    /// <summary>
    /// Null, empty or whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    internal static string? Nettoyer(string valeur) => string.IsNullOrWhiteSpace(valeur) ? null : valeur.Trim();

    /// <summary>
    /// The employee is loaded with tracking, so a caller can modify it and save. A missing id
    /// raises the business error employe_introuvable.
    /// </summary>
    internal static async Task<EmployeSet> ChargerAsync(AppDbContext db, int employeId, CancellationToken ct)
        => await db.Set<EmployeSet>().FirstOrDefaultAsync(e => e.Id == employeId, ct)
           ?? throw new ErreurMetierException("employe_introuvable",
               "Cet employé n'existe plus dans la base de l'officine.");

    internal static string Libelle(string resource)
    {
        // On any lookup failure, the raw resource key is shown as the label.
        try { return ResourceLabels.Get(resource); } catch { return resource; }
    }

    internal static string LibelleAction(string resource, string action)
    {
        try { return ResourceLabels.Action(resource, action); } catch { return action; }
    }

    internal static bool EstEcranConnu(string resource)
    {
        // A failing lookup counts the screen as known and the action as relevant, so errors show
        // entries rather than hide them.
        try { return ResourceLabels.IsKnown(resource); } catch { return true; }
    }

    internal static bool ActionPertinente(string resource, string action)
    {
        try { return ScreenCapabilities.SupportedActions(resource).Contains(action); }
        catch { return true; }
    }
}
