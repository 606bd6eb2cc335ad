using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

public partial class TachesLectures
{
    /// <summary>
    /// Les tâches actives d'un employé : les siennes et celles qu'il peut prendre (équipe, son rôle,
    /// lui), dans l'ordre de sa vue. Sans employé, celles du titulaire.
    /// </summary>
    public async Task<List<TacheLigne>> MesTachesAsync(int? employeId, CancellationToken ct = default)
    {
        await using var db = _db();
        var maintenant = DateTime.Now;
        int? roleId = employeId is int id
            ? await db.Set<EmployeSet>().Where(e => e.Id == id).Select(e => e.RoleId).FirstOrDefaultAsync(ct)
            : null;
        var ouvertes = await db.Taches.AsNoTracking().Include(t => t.Etapes)
            .Where(t => StatutsTache.Ouverts.Contains(t.Statut) && t.ProgrammeeLe <= maintenant)
            .ToListAsync(ct);
        var miennes = ouvertes.Where(t =>
        {
            if (t.EmployeSetId != null) return t.EmployeSetId == employeId;
            var d = DestinataireTache.Lire(t.Destinataire);
            return employeId is int moi
                ? d.Genre == GenreDestinataire.Equipe
                  || (d.Genre == GenreDestinataire.Employe && d.Id == moi)
                  || (d.Genre == GenreDestinataire.Role && d.Id == roleId)
                : d.Genre == GenreDestinataire.Titulaire;
        }).ToList();

        var ids = miennes.Select(t => t.Id).ToList();
        var noms = await EquipeTaches.NomsAsync(db, miennes.Where(t => t.EmployeSetId != null).Select(t => t.EmployeSetId!.Value)
            .Concat(miennes.Where(t => t.CreeParEmployeId != null).Select(t => t.CreeParEmployeId!.Value)), ct);
        var pieces = await PiecesParTacheAsync(ids, ct);
        var blocages = await BlocagesAsync(db, ids, noms, ct);
        return miennes.Select(t => Ligne(t, noms, maintenant, employeId, pieces, blocages))
            .OrderBy(Rang).ThenByDescending(l => l.Priorite).ThenBy(l => l.Echeance ?? DateTime.MaxValue)
            .ThenBy(l => l.ProgrammeeLe).ToList();
    }

    /// <summary>Le compteur de la pastille : les tâches actives et, parmi elles, les urgentes à soi.</summary>
    public async Task<(int Total, int Urgentes)> CompterMesTachesAsync(int? employeId, CancellationToken ct = default)
    {
        var taches = await MesTachesAsync(employeId, ct);
        return (taches.Count, taches.Count(t => t.Priorite >= PrioriteTache.Urgente && !t.APrendre));
    }

    /// <summary>
    /// Le suivi de l'équipe depuis <paramref name="debutPeriode"/> : les indicateurs par employé et
    /// les tâches ouvertes ou terminées sur la période.
    /// </summary>
    public async Task<SuiviEquipe> SuiviAsync(DateTime debutPeriode, CancellationToken ct = default)
    {
        await using var db = _db();
        var maintenant = DateTime.Now;
        var membres = await EquipeTaches.ChargerAsync(db, maintenant, avecDroits: false, ct);
        var taches = await db.Taches.AsNoTracking().Include(t => t.Etapes)
            .Where(t => StatutsTache.Ouverts.Contains(t.Statut) || (t.TermineeLe != null && t.TermineeLe >= debutPeriode))
            .ToListAsync(ct);
        var ids = taches.Select(t => t.Id).ToList();
        var evenements = await db.TacheEvenements.AsNoTracking()
            .Where(e => ids.Contains(e.TacheId)).ToListAsync(ct);
        var noms = await EquipeTaches.NomsAsync(db, taches.Where(t => t.EmployeSetId != null).Select(t => t.EmployeSetId!.Value)
            .Concat(taches.Where(t => t.CreeParEmployeId != null).Select(t => t.CreeParEmployeId!.Value)), ct);
        var pieces = await PiecesParTacheAsync(ids, ct);
        var blocages = await BlocagesAsync(db, ids, noms, ct);
        return new SuiviEquipe
        {
            Employes = SuiviTaches.Calculer(
                membres.Select(m => new EmployeSuiviEntree { EmployeId = m.Id, Nom = m.Nom, Presence = m.Etat }).ToList(),
                taches, evenements, maintenant, debutPeriode),
            Taches = taches.Select(t => Ligne(t, noms, maintenant, null, pieces, blocages))
                .OrderBy(Rang).ThenByDescending(l => l.Priorite).ThenBy(l => l.Echeance ?? DateTime.MaxValue).ToList(),
        };
    }
}
