/*
 * Four agent handlers answer remote task requests: a team follow-up view, a task's detail, a
 * gesture on a task, and task creation. Each first calls TachesDistance.ExigerActivesAsync, then
 * reads its typed request with TachesDistance.Lire. It then checks a permission or resolves the
 * acting employee before touching data. Data contexts come from the injected factory, not from a
 * held context. The two writing handlers run inside Idempotence.ExecuterUneFoisAsync, keyed on
 * operation id, method name and employee, wrap service calls in TachesDistance.TraduireAsync, and
 * return the task detail as read back after the change.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.Taches;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Suivi de l'équipe (<c>taches.suivi</c>) : indicateurs par employé, tâches,
/// fil d'activité et destinataires possibles.
/// </summary>
public class TachesSuiviHandler : IAgentHandler
{
    /// <summary>
    /// Factory passed on to every reader, service and guard below, so the handler itself keeps no
    /// context between requests.
    /// </summary>
    private readonly Func<DalvoNo.Models.AppDbContext> dbFactory;

    /// <param name="dbFactory">Fabrique de contextes officine (pool applicatif).</param>
    public TachesSuiviHandler(Func<DalvoNo.Models.AppDbContext> dbFactory) { this.dbFactory = dbFactory; }

    /// <summary>
    /// The same string is handed to TachesDistance.Lire when the payload is read.
    /// </summary>
    public string Methode => "taches.suivi";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Runs before the payload is read or any permission is checked.
        await TachesDistance.ExigerActivesAsync(dbFactory, ct);
        var demande = TachesDistance.Lire<TachesSuiviRequest>(requete, Methode);

        // Le suivi de l'équipe demande la permission de lecture des tâches.
        await GardePermission.ExigerAsync(dbFactory, requete.EmployeId,
            "Taches", "Read", ct);

        // Bounds the look-back window: a negative value becomes 0 (today only) and 120 becomes 90.
        // With 7, the follow-up starts at midnight seven days ago, since DateTime.Today has no
        // time part.
        var jours = Math.Clamp(demande.Jours, 0, 90);
        var lectures = new TachesLectures(dbFactory);
        // Le suivi et le fil au pas de l'heure locale.
        var suivi = await lectures.SuiviAsync(DateTime.Today.AddDays(-jours), ct);
        // Unlike the follow-up, the activity feed counts back from the current local time, so it
        // covers the last 48 hours rather than whole days.
        var fil = await lectures.FilActiviteAsync(DateTime.Now.AddDays(-2), 60, ct);

        var employes = await DalvoNo.Modules.Taches.AssistantTaches.EmployesActifsAsync(dbFactory);
        var roles = await new TachesReglages(dbFactory).RolesAsync();
        // Two fixed recipients come first, then one entry per active employee and one per role.
        // Their ids are the ToString form of DestinataireTache.Employe or DestinataireTache.Role.
        var destinataires = new List<TacheDestinataireDto>
        {
            new("equipe", "L'équipe en poste"),
            new("titulaire", "Le titulaire"),
        };
        destinataires.AddRange(employes.Select(e => new TacheDestinataireDto(
            DestinataireTache.Employe(e.Id).ToString(), e.NomComplet)));
        // Role tuples carry the id in Item1 and the label in Item2, shown with a « Rôle : »
        // prefix.
        destinataires.AddRange(roles.Select(r => new TacheDestinataireDto(
            DestinataireTache.Role(r.Item1).ToString(), "Rôle : " + r.Item2)));

        var indicateurs = new List<IndicateursEmployeDto>();
        // Presence is sent as its string form; the other per-employee figures are copied as they
        // are.
        indicateurs.AddRange(suivi.Employes.Select(e => new IndicateursEmployeDto(
            e.EmployeId, e.Nom, e.Presence.ToString(),
            e.PrevuesAujourdhui, e.FaitesAujourdhui,
            e.Ouvertes, e.EnRetard, e.EnCours, e.Bloquees, e.AValider, e.NonVues, e.Programmees,
            e.DelaiMoyenPriseMinutes, e.DelaiMoyenRealisationMinutes, e.TauxALHeure,
            e.FaitesPeriode, e.Refus)));

        var taches = new List<TacheDto>();
        taches.AddRange(suivi.Taches.Select(TachesDistance.Dto));

        var evenements = new List<TacheEvenementDto>();
        evenements.AddRange(fil.Select(TachesDistance.Dto));

        return new TachesSuiviDto(indicateurs, taches, evenements, destinataires);
    }
}

/// <summary>
/// Le détail d'une tâche (<c>taches.detail</c>), après la garde de lecture.
/// </summary>
public class TacheDetailHandler : IAgentHandler
{
    private readonly Func<DalvoNo.Models.AppDbContext> dbFactory;

    public TacheDetailHandler(Func<DalvoNo.Models.AppDbContext> dbFactory) { this.dbFactory = dbFactory; }

    public string Methode => "taches.detail";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        await TachesDistance.ExigerActivesAsync(dbFactory, ct);
        var demande = TachesDistance.Lire<TacheDetailRequest>(requete, Methode);
        // The actor is resolved first because the read check needs both the actor and the task id.
        var acteur = await TachesDistance.ActeurAsync(dbFactory, requete.EmployeId, ct);
        await TachesDistance.ExigerLectureAsync(dbFactory, requete, acteur, demande.TacheId, ct);
        return await TachesDistance.DetailAsync(dbFactory, demande.TacheId, ct);
    }
}

/// <summary>
/// Un geste d'un employé sur une tâche (<c>taches.geste</c>) : prendre, cocher
/// une étape, déclarer faite, valider, refuser, bloquer, annuler, commenter.
/// Les gestes « titulaire » veulent en plus la permission de modifier les tâches.
/// </summary>
public class TacheGesteHandler : IAgentHandler
{
    private readonly Func<DalvoNo.Models.AppDbContext> dbFactory;
    private readonly Idempotence idempotence;

    /// <param name="dbFactory">Fabrique de contextes officine (pool applicatif).</param>
    /// <param name="idempotence">Garde-fou anti double pointage d'un geste relancé.</param>
    public TacheGesteHandler(Func<DalvoNo.Models.AppDbContext> dbFactory, Idempotence idempotence)
    {
        this.dbFactory = dbFactory;
        this.idempotence = idempotence;
    }

    public string Methode => "taches.geste";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        await TachesDistance.ExigerActivesAsync(dbFactory, ct);
        var d = TachesDistance.Lire<TacheGesteRequest>(requete, Methode);
        var acteur = await TachesDistance.ActeurAsync(dbFactory, requete.EmployeId, ct);
        // Gestures classed as titulaire also need the Update permission. The check sits outside
        // the idempotent block, so it is made on every call, retries included.
        if (TachesGestes.EstGesteTitulaire(d.Geste))
            await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "Taches", "Update", ct);
        // Both the gesture and the final detail read go through the guard, keyed on operation id,
        // method name and employee.
        return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            async () =>
            {
                var service = new TachesService(dbFactory);
                await TachesDistance.TraduireAsync(async () =>
                {
                    switch (d.Geste)
                    {
                        case "prendre":
                            await service.PrendreAsync(d.TacheId, acteur);
                            break;
                        case "cocher":
                            // Ticking acts on a step id, not on the task id; a missing step is
                            // refused. A missing Coche counts as true, so the step gets ticked.
                            var etape = d.EtapeId ?? throw new TacheRefuseeException("Étape non précisée.");
                            await service.CocherEtapeAsync(etape, d.Coche ?? true, acteur);
                            break;
                        case "point":
                            // Progress notes, blocking, comments, refusals and reopenings get an
                            // empty string when Texte is null. Finishing, unblocking and
                            // cancelling pass the null on.
                            await service.PointAvancementAsync(d.TacheId, d.Texte ?? "", acteur);
                            break;
                        case "bloquer":
                            await service.BloquerAsync(d.TacheId, d.Texte ?? "", acteur);
                            break;
                        case "terminer":
                            await service.DeclarerFaiteAsync(d.TacheId, d.Texte, acteur);
                            break;
                        case "commenter":
                            await service.CommenterAsync(d.TacheId, d.Texte ?? "", acteur);
                            break;
                        case "valider":
                            await service.ValiderAsync(d.TacheId, acteur);
                            break;
                        case "refuser":
                            await service.RefuserAsync(d.TacheId, d.Texte ?? "", acteur);
                            break;
                        case "debloquer":
                            await service.DebloquerAsync(d.TacheId, d.Texte, acteur);
                            break;
                        case "rouvrir":
                            await service.RouvrirAsync(d.TacheId, d.Texte ?? "", acteur);
                            break;
                        case "annuler":
                            await service.AnnulerAsync(d.TacheId, d.Texte, acteur);
                            break;
                        case "relancer":
                            await service.RelancerAsync(d.TacheId, acteur);
                            break;
                        case "affecter":
                            // A recipient that cannot be parsed is refused before the service is
                            // called.
                            if (!DestinataireTache.TryLire(d.Destinataire, out var cible))
                                throw new TacheRefuseeException("Destinataire illisible.");
                            await service.AffecterAsync(d.TacheId, cible, acteur);
                            break;
                        case "reprogrammer":
                            // With no new scheduled date the task is rescheduled to now; the due
                            // date is passed on as received, null included.
                            await service.ReprogrammerAsync(d.TacheId, d.ProgrammeeLe ?? DateTime.Now,
                                d.Echeance, acteur);
                            break;
                        default:
                            // Any other gesture name, a null one included, falls here and is
                            // raised inside TraduireAsync like the service's own refusals.
                            throw new TacheRefuseeException($"Geste inconnu : « {d.Geste} ».");
                    }
                    // TraduireAsync is given a value-returning delegate; this true is not used
                    // afterwards.
                    return true;
                });
                // The detail is read after the gesture, outside TraduireAsync, and becomes the
                // handler's result.
                return await TachesDistance.DetailAsync(dbFactory, d.TacheId, ct);
            }, ct);
    }
}

/// <summary>
/// Création d'une tâche à distance (<c>taches.creer</c>), sous la permission
/// de créer des tâches.
/// </summary>
public class TacheCreerHandler : IAgentHandler
{
    private readonly Func<DalvoNo.Models.AppDbContext> dbFactory;
    private readonly Idempotence idempotence;

    /// <param name="dbFactory">Fabrique de contextes officine (pool applicatif).</param>
    /// <param name="idempotence">Garde-fou anti double création d'un geste relancé.</param>
    public TacheCreerHandler(Func<DalvoNo.Models.AppDbContext> dbFactory, Idempotence idempotence)
    {
        this.dbFactory = dbFactory;
        this.idempotence = idempotence;
    }

    public string Methode => "taches.creer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        await TachesDistance.ExigerActivesAsync(dbFactory, ct);
        var d = TachesDistance.Lire<TacheCreerRequest>(requete, Methode);
        // Here the Create permission is checked before the actor is resolved, the reverse of the
        // gesture handler's order.
        await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "Taches", "Create", ct);
        var acteur = await TachesDistance.ActeurAsync(dbFactory, requete.EmployeId, ct);
        return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
        {
            var tacheId = await TachesDistance.TraduireAsync(() =>
            {
                var service = new TachesService(dbFactory);
                // The request is normalised here. A null title becomes empty. A scheduled date is
                // kept only if strictly later than now, so one from an hour ago gives an
                // unscheduled task. The required proof is limited to three known values. Blank
                // steps are dropped, then only the first 30 are kept. The origin is always «
                // Titulaire ».
                var nouvelle = new NouvelleTache
                {
                    Titre = d.Titre ?? "",
                    Consigne = d.Consigne,
                    Destinataire = DestinataireTache.Lire(d.Destinataire),
                    ProgrammeeLe = d.ProgrammeeLe is { } quand && quand > DateTime.Now ? quand : null,
                    Echeance = d.Echeance,
                    Priorite = d.Priorite,
                    ValidationAdmin = d.ValidationAdmin,
                    // Seules les preuves connues passent, sinon « Aucune ».
                    PreuveExigee = d.PreuveExigee is "Commentaire" or "Photo" or "NoteVocale"
                        ? d.PreuveExigee : "Aucune",
                    Etapes = (d.Etapes ?? Array.Empty<string>())
                        .Where(e => !string.IsNullOrWhiteSpace(e)).Take(30).ToList(),
                    Origine = "Titulaire",
                };
                // CreerAsync yields the new task's id, which TraduireAsync returns and the detail
                // read below uses.
                return service.CreerAsync(nouvelle, acteur);
            });
            return await TachesDistance.DetailAsync(dbFactory, tacheId, ct);
        }, ct);
    }
}
