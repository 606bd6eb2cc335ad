/*
 * Builds a snapshot of the team that tasks are distributed to. ChargerAsync loads active employees
 * that have a role, then reads their recent presence signals, their work days, the leaves covering
 * today and their open task counts in separate queries keyed by employee id. It merges these into
 * one MembreEquipe per employee and fetches each member's rights unless the caller opts out.
 * MembreEquipe turns the flags into a presence state or a CandidatTache, and NomsAsync resolves
 * display names on its own.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Security.Entities;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Roles;
using DalvoNo.Modules.Employes.Services;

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
        // Employees without a role are left out here, so they never become members, and their ids
        // bound the later presence, schedule and leave queries.
        var employes = await db.Set<EmployeSet>()
            .Where(e => e.Actif && e.RoleId != null)
            .Select(e => new { e.Id, e.Nom, e.Prenom, e.RoleId })
            .ToListAsync(ct);
        var ids = employes.Select(e => e.Id).ToList();

        // With maintenant at 10:00 the threshold is 9:55: a signal at 9:55 or later counts as
        // present, one at 9:54 does not.
        var seuilPresence = maintenant - FraicheurPresence;

        // Expects at most one presence row per employee, since a repeated key makes the dictionary
        // build throw.
        var postes = await db.PresencesEmployes
            .Where(p => ids.Contains(p.EmployeSetId) && p.DernierSigne >= seuilPresence)
            .ToDictionaryAsync(p => p.EmployeSetId, p => p.Poste, ct);

        var jour = maintenant.Date;
        // The whole week is read: the hours are checked by EstDansSesHoraires, which also needs yesterday's night shift.
        var jours = await db.JoursTravail
            .Where(j => ids.Contains(j.EmployeSetId))
            .ToListAsync(ct);
        var horairesAujourdhui = jours.GroupBy(j => j.EmployeSetId)
            .ToDictionary(g => g.Key, g => (IReadOnlyCollection<JourTravailSet>)g.ToList());
        // Both leave bounds are inclusive and compared by date only, so a leave ending on the 5th
        // still counts all day on the 5th. The set absorbs overlapping leaves.
        var enAbsence = (await db.Conges
            .Where(c => ids.Contains(c.EmployeSetId) && c.DateDebut.Date <= jour && jour <= c.DateFin.Date)
            .Select(c => c.EmployeSetId).ToListAsync(ct)).ToHashSet();

        // Counted over every task assigned to someone, not only these employees; a member with no
        // open task gets a load of 0.
        var charge = await db.Taches
            .Where(t => t.EmployeSetId != null && StatutsTache.Ouverts.Contains(t.Statut))
            .GroupBy(t => t.EmployeSetId!.Value)
            .ToDictionaryAsync(g => g.Key, g => g.Count(), ct);

        var membres = new List<MembreEquipe>();
        foreach (var e in employes)
        {
            // Rights are awaited one member at a time, each with its own queries; with avecDroits
            // false every member gets an empty set.
            membres.Add(new MembreEquipe
            {
                Id = e.Id,
                Nom = (e.Prenom + " " + e.Nom).Trim(),
                RoleId = e.RoleId,
                Present = postes.ContainsKey(e.Id),
                Poste   = postes.TryGetValue(e.Id, out var poste) ? poste : null,
                DansSesHoraires = horairesAujourdhui.TryGetValue(e.Id, out var horaires)
                                    && EmploiDuTempsEvaluateur.EstDansSesHoraires(horaires, maintenant),
                EnConge = enAbsence.Contains(e.Id),
                Charge  = charge.TryGetValue(e.Id, out var c) ? c : 0,
                Droits  = avecDroits ? await DroitsAsync(db, e.Id) : new HashSet<string>(),
            });
        }
        return membres;
    }

    /// <summary>
    /// A failed read becomes an empty set here, indistinguishable from having no rights;
    /// DroitsLisiblesAsync keeps that difference as null.
    /// </summary>
    public static async Task<HashSet<string>> DroitsAsync(AppDbContext db, int employeId)
        => await DroitsLisiblesAsync(db, employeId) ?? new HashSet<string>();

    public static async Task<HashSet<string>?> DroitsLisiblesAsync(AppDbContext db, int employeId)
    {
        // Any exception while reading roles or permissions yields null instead of propagating.
        try
        {
            var roles = await new EmployeRoleProvider().GetRoleIdsForUserAsync(db, employeId);
            var entrees = await PermissionQueries.FlattenAsync<PermissionCatalogSet, RolePermissionSet, EmployeePermission, int, int>(
                db, roles, employeId, null);
            // Only granted entries are kept, as lowercase resource:action keys, so Taches and
            // Assigner become "taches:assigner".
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
        var liste = ids.Distinct().ToList();
        // Returns without querying when no id is given; ids with no matching employee are simply
        // absent from the result.
        if (liste.Count == 0) return new Dictionary<int, string>();

        return await db.Set<EmployeSet>().AsNoTracking()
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
        /// Leave outranks a presence signal, which outranks being within scheduled hours: an
        /// employee both present and on leave reads as EnConge.
        /// </summary>
        public EtatPresence Etat => EnConge ? EtatPresence.EnConge
            : Present ? EtatPresence.Present
            : DansSesHoraires ? EtatPresence.EnPoste
            : EtatPresence.Absent;

        /// <summary>
        /// Actif is set to true because ChargerAsync only loads active employees.
        /// </summary>
        public CandidatTache EnCandidat() => new()
        {
            EmployeId = Id, Nom = Nom, RoleId = RoleId, Actif = true,
            Present = Present, DansSesHoraires = DansSesHoraires, EnConge = EnConge,
            Droits = Droits, Charge = Charge,
        };
    }
}
