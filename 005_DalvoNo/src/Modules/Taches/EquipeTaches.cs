using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Security.Entities;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Roles;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// L'équipe au sein de laquelle se distribuent les tâches : un employé actif dont la fiche porte
/// un rôle constitue un candidat.
/// </summary>
public static class EquipeTaches
{
    /// <summary>Un membre n'est compté présent que si son signal est plus frais que ça.</summary>
    public static readonly TimeSpan FraicheurPresence = TimeSpan.FromMinutes(5);

    /// <summary>
    /// L'équipe, avec ce qu'il faut savoir de chacun de ses membres.
    /// </summary>
    /// <param name="avecDroits"><c>false</c> pour ne pas calculer les droits de chaque membre.</param>
    public static async Task<List<MembreEquipe>> ChargerAsync(
        AppDbContext db, DateTime maintenant, bool avecDroits = true, CancellationToken ct = default)
    {
        var employes = await db.EmployeSet
            .Where(e => e.EnActivite && e.RoleId != null)
            .Select(e => new { e.Id, e.Nom, e.Prenom, e.RoleId })
            .ToListAsync(ct);
        var ids = employes.Select(e => e.Id).ToList();

        // With the five-minute freshness window, a signal at 9:54:59 does not count at 9:59:59,
        // while one at 9:55:00 still does.
        var seuilPresence = maintenant - FraicheurPresence;

        // Only rows without a destination count as a desk presence. ToDictionaryAsync throws if an
        // employee has two such fresh rows.
        var postes = await db.PresenceEmployeSet
            .Where(p => ids.Contains(p.EmployeSetId) && p.DestinationSetId == null && p.DateModif >= seuilPresence)
            .ToDictionaryAsync(p => p.EmployeSetId, p => p.Poste, ct);

        var jour = maintenant.Date;
        // Comparing dates only keeps any period that covers today, even one that ends early this
        // morning. The hours themselves are checked later by DansLesHoraires.
        var jours = await db.JourTravailSet
            .Where(j => ids.Contains(j.EmployeSetId) && j.DateDebut.Date <= jour && jour <= j.DateFin.Date)
            .ToListAsync(ct);
        var horairesAujourdhui = jours.GroupBy(j => j.EmployeSetId)
            .ToDictionary(g => g.Key, g => (IReadOnlyCollection<JourTravailSet>)g.ToList());
        var enAbsence = (await EmployeAbsenceQueries.AbsencesActivesAsync(db, ids, maintenant, ct)).ToHashSet();

        var charge = await TacheCapacites.ChargeParEmployeAsync(db, ct);

        var membres = new List<MembreEquipe>();
        foreach (var e in employes)
        {
            membres.Add(new MembreEquipe
            {
                Id = e.Id,
                Nom = (e.Prenom + " " + e.Nom).Trim(),
                RoleId = e.RoleId,
                Present = postes.ContainsKey(e.Id),
                Poste   = postes.TryGetValue(e.Id, out var poste) ? poste : null,
                DansSesHoraires = horairesAujourdhui.TryGetValue(e.Id, out var horaires)
                                    && ExceptionDeplanning.DansLesHoraires(horaires, maintenant) == true,
                EnConge = enAbsence.Contains(e.Id),
                Charge  = charge.TryGetValue(e.Id, out var c) ? c : 0,
                Droits  = avecDroits ? await DroitsAsync(db, e.Id) : new HashSet<string>(),
            });
        }
        return membres;
    }

    public static async Task<HashSet<string>> DroitsAsync(AppDbContext db, int employeId)
        => await DroitsLisiblesAsync(db, employeId) ?? new HashSet<string>();

    public static async Task<HashSet<string>?> DroitsLisiblesAsync(AppDbContext db, int employeId)
    {
        try
        {
            var roles = await new AppSecurityRoleProvider().GetRoleIdsForUserAsync(db, employeId);
            var entrees = await PermissionQueries.FlattenAsync<PermissionCatalogSet, RolePermissionSet, EmployeePermission, int, int>(
                db, roles, employeId, null);
            // Rights are kept as lower-cased "resource:action" pairs, so lookups must use the same
            // form.
            return entrees.Where(p => p.Granted)
                .Select(p => (p.Resource + ":" + p.Action).ToLowerInvariant())
                .ToHashSet();
        }
        catch { return null; }
    }

    /// <summary>Nom lisible de chaque employé : prénom et nom.</summary>
    public static async Task<Dictionary<int, string>> NomsAsync(
        AppDbContext db, IEnumerable<int> ids, CancellationToken ct = default)
    {
        // An empty list returns before touching the database.
        var liste = ids.Distinct().ToList();
        if (liste.Count == 0) return new Dictionary<int, string>();

        return await db.EmployeSet.AsNoTracking()
            .Where(e => liste.Contains(e.Id))
            .Select(e => new { e.Id, e.Nom, e.Prenom })
            .ToDictionaryAsync(e => e.Id, e => (e.Prenom + " " + e.Nom).Trim(), ct);
    }

    /// <summary>Un membre de l'équipe, tel qu'il devient candidat à une tâche.</summary>
    public sealed class MembreEquipe
    {
        public int Id { get; init; }
        public string Nom { get; init; } = "";
        public int? RoleId { get; init; }
        public bool Present { get; init; }
        public string? Poste { get; init; }
        public bool DansSesHoraires { get; init; }
        public bool EnConge { get; init; }
        public int Charge { get; init; }
        public HashSet<string> Droits { get; init; } = new HashSet<string>();

        /// <summary>
        /// Leave wins over presence, and presence wins over being within hours. So someone on leave
        /// who still sends a signal shows as on leave.
        /// </summary>
        public EtatPresence Etat => EnConge ? EtatPresence.EnConge
            : Present ? EtatPresence.Present
            : DansSesHoraires ? EtatPresence.EnPoste
            : EtatPresence.Absent;

        /// <summary>
        /// Every member comes from active employees only, which is why Actif is always true. The
        /// rights set is shared with the candidate, not copied.
        /// </summary>
        public CandidatTache EnCandidat() => new()
        {
            EmployeId = Id, Nom = Nom, RoleId = RoleId, Actif = true,
            Present = Present, DansSesHoraires = DansSesHoraires, EnConge = EnConge,
            Droits = Droits, Charge = Charge,
        };
    }
}
