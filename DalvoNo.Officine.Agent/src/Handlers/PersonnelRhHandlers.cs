/*
 * Serves three mobile agent methods against the local database: deleting a pay slip, listing
 * weekly work schedules, and creating or updating one schedule entry. Each handler decodes the
 * JSON payload with WireJson.Options and checks the caller's permission through GardePermission
 * before touching data. The two writing handlers then pass their work as a delegate to
 * Idempotence.ExecuterUneFoisAsync, keyed by OperationId, method name and caller. The writes run
 * in a fresh AppDbContext inside an AmbianceEmploye scope. PersonnelRh supplies the employee
 * check, day labels and TimeSpan/TimeOnly conversions.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

// ════════════════════════════════════════════════════════════════════
//  Gestion du personnel côté mobile. Délègue aux helpers de
//  PersonnelRh ; l'agent joint SA base locale.
// ════════════════════════════════════════════════════════════════════

/// <summary><c>fichePaie.supprimer</c> — Idempotent par OperationId : rejouer une file hors-ligne ne doit pas casser.</summary>
public class FichePaieSupprimerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public FichePaieSupprimerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "fichePaie.supprimer";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A missing payload becomes "", which makes Deserialize throw a JsonException. Only a
        // literal JSON null reaches the ArgumentException.
        var demande = JsonSerializer.Deserialize<SupprimerFichePaieRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour fichePaie.supprimer.");

        // Permission is checked before the idempotence lookup, so a caller without Delete is
        // refused even when replaying an operation that already ran.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "FichesPaie", "Delete", ct);
        // The long caller id is narrowed to int for the idempotence record. The deletion itself
        // only runs inside the delegate.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, requete.EmployeId.HasValue ? (int)requete.EmployeId.Value : null, () => SupprimerAsync(demande.FichePaieId, requete.EmployeId, ct), ct);
    }

    private async Task<FichePaieSupprimeeDto> SupprimerAsync(int ficheId, long? employeId, CancellationToken ct)
    {
        // The ambient employee stays set until the method returns, covering SaveChangesAsync.
        using var _ = AmbianceEmploye.Definir(employeId.HasValue ? (int)employeId.Value : null);
        using var db = _dbFactory();
        // A slip that is already gone raises a business error rather than returning success. A
        // second delete under a new OperationId therefore reports fiche_paie_introuvable.
        var fiche = await db.FichesPaie.FirstOrDefaultAsync(f => f.Id == ficheId, ct)
            ?? throw new ErreurMetierException("fiche_paie_introuvable", "Cette fiche de paie n'existe plus.");
        db.FichesPaie.Remove(fiche);
        await db.SaveChangesAsync(ct);
        return new FichePaieSupprimeeDto(ficheId);
    }
}

/// <summary><c>emploiDuTemps.list</c> — L'emploi du temps de l'officine (tous les services, tous les employés), ou celui d'un seul employé.</summary>
public class EmploiDuTempsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public EmploiDuTempsListHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "emploiDuTemps.list";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty payload or a JSON null both fall back to a default request, which lists every
        // employee's schedule.
        var demande = string.IsNullOrEmpty(requete.PayloadJson)
            ? new EmploiDuTempsListRequest()
            : JsonSerializer.Deserialize<EmploiDuTempsListRequest>(requete.PayloadJson, WireJson.Options) ?? new EmploiDuTempsListRequest();

        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "EmploiDuTemps", "Read", ct);
        using var db = _dbFactory();
        var requeteSql = db.JoursTravail.AsNoTracking().AsQueryable();
        if (demande.EmployeId.HasValue)
        {
            var employeId = demande.EmployeId.Value;
            requeteSql = requeteSql.Where(j => j.EmployeSetId == employeId);
        }

        // Sorting is by last name, first name, then day. Jour is a DayOfWeek, so Sunday (0) comes
        // before Monday (1) for each employee. Only the needed columns are projected, and the DTOs
        // are built in memory afterwards.
        var jours = await requeteSql
            .OrderBy(j => j.EmployeSet.Nom).ThenBy(j => j.EmployeSet.Prenom).ThenBy(j => j.Jour)
            .Select(j => new
            {
                j.Id, j.EmployeSetId, j.EmployeSet.Nom, j.EmployeSet.Prenom,
                j.Jour, j.Shift1Debut, j.Shift1Fin, j.Shift2Debut, j.Shift2Fin,
            })
            .ToListAsync(ct);
        // With an empty first name, the formatted "Nom " keeps a trailing space, which Trim
        // removes.
        return jours.Select(j => new JourTravailDto(
            j.Id, j.EmployeSetId, $"{j.Nom} {j.Prenom}".Trim(),
            (int)j.Jour, PersonnelRh.LibelleJour(j.Jour),
            PersonnelRh.VersTimeOnly(j.Shift1Debut), PersonnelRh.VersTimeOnly(j.Shift1Fin),
            PersonnelRh.VersTimeOnly(j.Shift2Debut), PersonnelRh.VersTimeOnly(j.Shift2Fin))).ToList();
    }
}

/// <summary><c>jourTravail.enregistrer</c> — Ajoute (permission <c>Create</c>) ou modifie (permission <c>Update</c>) un horaire hebdomadaire d'un employé.</summary>
public class JourTravailEnregistrerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public JourTravailEnregistrerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "jourTravail.enregistrer";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<EnregistrerJourTravailRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour jourTravail.enregistrer.");
        // Accepted values 0 to 6 map directly onto DayOfWeek, Sunday to Saturday. A value of 7 is
        // rejected before any database access.
        if (demande.Jour is < 0 or > 6)
        {
            throw new ErreurMetierException("service_incomplet", "Jour de la semaine hors domaine.");
        }
        // Each shift needs both ends or neither. Start 08:00 with no end is rejected, while a
        // shift with both ends null is allowed.
        if ((demande.Shift1Debut == null) != (demande.Shift1Fin == null) || (demande.Shift2Debut == null) != (demande.Shift2Fin == null))
        {
            throw new ErreurMetierException("service_incomplet", "Un service doit avoir une heure de début ET une heure de fin.");
        }
        // An Id of null or 0 means a new entry and requires the Create permission. Any other Id
        // updates an existing row and requires Update.
        var creation = demande.Id is null or 0;

        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "EmploiDuTemps", creation ? "Create" : "Update", ct);
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, requete.EmployeId.HasValue ? (int)requete.EmployeId.Value : null, () => EnregistrerAsync(demande, creation, requete.EmployeId, ct), ct);
    }

    private async Task<JourTravailDto> EnregistrerAsync(EnregistrerJourTravailRequest demande, bool creation, long? employeId, CancellationToken ct)
    {
        using var _ = AmbianceEmploye.Definir(employeId.HasValue ? (int)employeId.Value : null);
        using var db = _dbFactory();
        await PersonnelRh.ExigerEmployeAsync(db, demande.EmployeId, ct);
        var jourEnum = (DayOfWeek)demande.Jour;

        // On update, the loaded row is tracked, so the assignments below are saved without an
        // explicit Update call.
        var jour = creation
            ? new JourTravailSet()
            : await db.JoursTravail.FirstOrDefaultAsync(j => j.Id == demande.Id, ct)
              ?? throw new ErreurMetierException("jour_travail_introuvable", "Cette journée de travail n'existe plus — rechargez la liste.");

        // Un employé a au plus un horaire par jour.
        if (await db.JoursTravail.AsNoTracking().AnyAsync(j => j.Id != jour.Id && j.EmployeSetId == demande.EmployeId && j.Jour == jourEnum, ct))
        {
            // For a new entry jour.Id is still 0, so any existing row for that employee and day
            // counts as a duplicate. On update, the row itself is excluded by its Id.
            throw new ErreurMetierException("jour_travail_duplique", "Cet employé a déjà un horaire pour ce jour — modifiez-le plutôt que d'en ajouter un second.");
        }

        // An update can move the entry to another employee or day. The duplicate check above
        // already used these new values.
        jour.EmployeSetId = demande.EmployeId;
        jour.Jour = jourEnum;
        jour.Shift1Debut = PersonnelRh.VersTimeSpan(demande.Shift1Debut);
        jour.Shift1Fin = PersonnelRh.VersTimeSpan(demande.Shift1Fin);
        jour.Shift2Debut = PersonnelRh.VersTimeSpan(demande.Shift2Debut);
        jour.Shift2Fin = PersonnelRh.VersTimeSpan(demande.Shift2Fin);
        if (creation)
        {
            // Only a new entity needs Add. An existing one is saved through change tracking.
            db.JoursTravail.Add(jour);
        }
        await db.SaveChangesAsync(ct);

        // The employee name is read back after saving and falls back to "" when no row matches.
        // jour.Id now holds the stored key that the DTO returns.
        var nomEmploye = await db.Set<EmployeSet>().AsNoTracking().Where(e => e.Id == jour.EmployeSetId).Select(e => e.Nom + " " + e.Prenom).FirstOrDefaultAsync(ct) ?? "";
        return new JourTravailDto(jour.Id, jour.EmployeSetId, nomEmploye.Trim(),
            (int)jour.Jour, PersonnelRh.LibelleJour(jour.Jour),
            PersonnelRh.VersTimeOnly(jour.Shift1Debut), PersonnelRh.VersTimeOnly(jour.Shift1Fin),
            PersonnelRh.VersTimeOnly(jour.Shift2Debut), PersonnelRh.VersTimeOnly(jour.Shift2Fin));
    }
}
