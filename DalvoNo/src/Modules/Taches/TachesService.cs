/*
 * Applies every change to a task's lifecycle (create, take, tick steps, report progress, block,
 * declare done, validate or refuse, reopen, unblock, reassign, reschedule, cancel, comment, mark
 * seen, remind, attach media) and writes a journal event for each. Each public method opens its
 * own context from the injected factory, loads the task, checks its status and, where needed, that
 * an employee caller holds it. It then updates the row, queues journal events with Tracer and
 * saves once, so the row and its events are written together. After saving, most methods raise the
 * static TacheModifiee event so every open list can refresh. Attachments are stored in a separate
 * media database and their journal entry is saved afterwards in a second context.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Tout ce qui change une tâche : créer, prendre, cocher, avancer, débloquer, refuser,
/// valider, réaffecter, reporter, commenter, annuler. Chaque changement s'accompagne d'un
/// passage dans le journal.
///
/// Le service reçoit la fabrique de contextes plutôt qu'un contexte.
/// </summary>
public class TachesService
{
    /// <summary>
    /// Context factory: each call gives a fresh context, which the calling method disposes at the
    /// end of its own operation.
    /// </summary>
    private readonly Func<AppDbContext> _db;

    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes, the upper limit checked by AjouterPieceAsync.
    /// </summary>
    public const int TaillePieceMax = 8 * 1024 * 1024;

    public TachesService(Func<AppDbContext> db) => _db = db;

    /// <summary>
    /// Default wiring: each operation builds a new AppDbContext directly.
    /// </summary>
    public TachesService() : this(() => new AppDbContext()) { }

    /// <summary>
    /// Quiconque affiche la liste se fait prévenir d'un mouvement, quel qu'il soit.
    /// </summary>
    public static event Action<Guid>? TacheModifiee;

    /// <summary>
    /// Runs after the save has succeeded, so a listener that throws never turns a saved change into
    /// a reported failure.
    /// </summary>
    private static void Signaler(Guid id)
    {
        try { TacheModifiee?.Invoke(id); }
        catch { }
    }

    // ---------------------------------------------------------------- création

    public async Task<Guid> CreerAsync(NouvelleTache n, ActeurTache par)
    {
        // Checked before any context is opened, so a blank title costs no database work.
        if (string.IsNullOrWhiteSpace(n.Titre))
            throw new TacheRefuseeException("Le titre de la tâche est obligatoire.");

        using var db = _db();
        var t = Construire(n, par);
        db.Taches.Add(t);
        // The creation event and the optional assignment event are queued on the same context as
        // the row, so one SaveChangesAsync writes all three.
        Tracer(db, t.Id, "Creee", par, Resume(n));
        if (t.EmployeSetId is { } emp)
            Tracer(db, t.Id, "Affectee", par, $"→ {n.Destinataire} {SuiviTaches.MarqueEmploye(emp)}");
        await db.SaveChangesAsync();
        Signaler(t.Id);
        return t.Id;
    }

    /// <summary>Construction de la ligne, sans toucher au journal.</summary>
    internal static TacheSet Construire(NouvelleTache n, ActeurTache par)
    {
        // One timestamp for CreeLe, ModifieLe and the default ProgrammeeLe, so a task with no
        // programmed date is visible from the moment it is created.
        var maintenant = DateTime.Now;
        // Priority is clamped to 0–2: an input of 5 is stored as 2, and -1 as 0. A blank type
        // becomes "Manuelle", and a blank proof requirement becomes PreuvesTache.Aucune.
        var t = new TacheSet
        {
            Id = Guid.NewGuid(),
            Type = string.IsNullOrWhiteSpace(n.Type) ? "Manuelle" : n.Type,
            Cle = n.Cle,
            Titre = Tronquer(n.Titre.Trim(), 300),
            Consigne = n.Consigne?.Trim(),
            ObjetType = n.ObjetType,
            ObjetId = n.ObjetId,
            Priorite = Math.Clamp(n.Priorite, 0, 2),
            CreeLe = maintenant,
            ProgrammeeLe = n.ProgrammeeLe ?? maintenant,
            Echeance = n.Echeance,
            Statut = StatutsTache.AFaire,
            Origine = n.Origine,
            Destinataire = n.Destinataire.ToString(),
            ValidationAdmin = n.ValidationAdmin,
            PreuveExigee = string.IsNullOrWhiteSpace(n.PreuveExigee) ? PreuvesTache.Aucune : n.PreuveExigee,
            CreeParEmployeId = par.EmployeId,
            RecurrenteId = n.RecurrenteId,
            CompteurInitial = n.Compteur,
            CompteurRestant = n.Compteur,
            UniteCompteur = n.UniteCompteur,
            ModifieLe = maintenant,
        };
        // Only a single-employee destination fills EmployeSetId. The assignment is firm unless the
        // task comes from a rule (OriginesTache.Regle).
        if (n.Destinataire.Genre == GenreDestinataire.Employe)
        {
            t.EmployeSetId = n.Destinataire.Id;
            t.AffectationFerme = n.Origine != OriginesTache.Regle;
        }
        // Blank steps are skipped before numbering, so the order stays continuous: ["Laver", " ",
        // "Sécher"] gives Ordre 1 "Laver" and 2 "Sécher".
        var n_ = 0;
        foreach (var e in n.Etapes.Where(e => !string.IsNullOrWhiteSpace(e)))
            t.Etapes.Add(new TacheEtapeSet
            {
                TacheId = t.Id, Ordre = ++n_, Libelle = Tronquer(e.Trim(), 300),
            });
        return t;
    }

    private static string Resume(NouvelleTache n)
    {
        var lignes = new List<string> { n.Titre };
        if (n.Echeance is { } ech) lignes.Add($"échéance {ech:dd/MM HH:mm}");
        // The programmed date is mentioned only if it is more than a minute ahead. A task
        // programmed for "now" shows just its title and due date.
        if (n.ProgrammeeLe is { } p && p > DateTime.Now.AddMinutes(1)) lignes.Add($"programmée {p:dd/MM HH:mm}");
        return string.Join(" — ", lignes);
    }

    // ---------------------------------------------------------------- la séquence du travail

    /// <summary>Une seule: un employé traite une tâche à la fois, même à travers les postes.</summary>
    public async Task PrendreAsync(Guid id, ActeurTache par)
    {
        // Taking is the only operation that demotes the employee's other in-progress tasks. Holder
        // checks are not applied here.
        using var db = _db();
        var moi = par.EmployeId!.Value;  // chaque appelant passe un ActeurTache.Employe
        var maintenant = DateTime.Now;

        var t = await Charger(db, id);
        // A task that is already in progress can be taken again. This moves it to the caller and
        // refreshes PriseLe.
        if (t.Statut is not (StatutsTache.AFaire or StatutsTache.EnCours))
            throw new TacheRefuseeException("Seule une tâche à faire ou en cours peut être prise.");

        // Les autres tâches en cours de l'employé repassent à faire.
        await db.Taches
            .Where(x => x.Statut == StatutsTache.EnCours && x.PriseParEmployeId == moi && x.Id != id)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.Statut, StatutsTache.AFaire)
                .SetProperty(x => x.PriseParEmployeId, (int?)null)
                .SetProperty(x => x.ModifieLe, maintenant));

        // ExecuteUpdateAsync runs straight away in the database, outside SaveChangesAsync. The
        // employee's other tasks are already back to "to do" even if saving this task then
        // throws.
        t.Statut = StatutsTache.EnCours;
        // A task that already has an owner keeps that owner. Only an unowned task becomes the
        // taker's.
        t.EmployeSetId ??= moi;
        t.PriseParEmployeId = moi;
        t.PriseLe = maintenant;
        t.ModifieLe = maintenant;
        Tracer(db, id, "Prise", par, null);
        await db.SaveChangesAsync();
        Signaler(id);
    }

    /// <summary>Case d'une sous-tâche. Prendre la première case d'une tâche à faire revient à
    /// l'avoir prise: le travail a commencé.</summary>
    public async Task CocherEtapeAsync(int etapeId, bool cochee, ActeurTache par)
    {
        using var db = _db();
        // The step is loaded with its task so that the holder and status checks apply to the
        // parent task.
        var e = await db.TacheEtapes.Include(x => x.Tache).FirstOrDefaultAsync(x => x.Id == etapeId)
                ?? throw new TacheRefuseeException("Étape introuvable.");
        var t = e.Tache;
        ExigerDetenteur(t, par);
        // Tasks waiting for validation are frozen as well as closed ones, so the ticked state the
        // validator sees cannot change.
        if (!StatutsTache.EstOuvert(t.Statut) || t.Statut == StatutsTache.AValider)
            throw new TacheRefuseeException("Cette tâche n'est plus modifiable.");

        // If the requested state already holds, the method returns before anything is touched: no
        // journal entry, no signal, and a to-do task stays to-do.
        if (cochee == (e.CocheeLe != null)) return;

        var maintenant = DateTime.Now;
        e.CocheeLe = cochee ? maintenant : null;
        e.CocheeParEmployeId = cochee ? par.EmployeId : null;
        // Ticking or unticking any step on a to-do task counts as taking it, but only for an
        // employee.
        PasserEnCoursSiAFaire(db, t, par, maintenant);
        t.ModifieLe = maintenant;
        Tracer(db, t.Id, cochee ? "EtapeCochee" : "EtapeDecochee", par, $"{e.Ordre}. {e.Libelle}");
        await db.SaveChangesAsync();
        Signaler(t.Id);
    }

    /// <summary>Une ligne d'avancement: où on en est, ce qu'il reste à faire, une difficulté.</summary>
    public async Task PointAvancementAsync(Guid id, string texte, ActeurTache par)
    {
        if (string.IsNullOrWhiteSpace(texte))
            throw new TacheRefuseeException("Écrivez où vous en êtes.");
        using var db = _db();
        var t = await Charger(db, id);
        ExigerDetenteur(t, par);
        var maintenant = DateTime.Now;
        // A progress note from an employee on a to-do task also marks it taken, so the "Prise"
        // event comes before the note in the journal.
        PasserEnCoursSiAFaire(db, t, par, maintenant);
        t.ModifieLe = maintenant;
        Tracer(db, id, "PointAvancement", par, texte.Trim());
        await db.SaveChangesAsync();
        Signaler(id);
    }

    public async Task BloquerAsync(Guid id, string motif, ActeurTache par)
    {
        if (string.IsNullOrWhiteSpace(motif))
            throw new TacheRefuseeException("Le motif du blocage est obligatoire.");
        using var db = _db();
        var t = await Charger(db, id);
        ExigerDetenteur(t, par);
        // Waiting-for-validation and closed tasks cannot be blocked.
        if (t.Statut is not (StatutsTache.AFaire or StatutsTache.EnCours))
            throw new TacheRefuseeException("Seule une tâche à faire ou en cours peut être déclarée bloquée.");
        t.Statut = StatutsTache.Bloquee;
        // The stored reason is cut to 500 characters, while the journal keeps up to 2000 through
        // Tracer.
        t.MotifBlocage = Tronquer(motif.Trim(), 500);
        // An employee who declares a block on an unowned task becomes its owner, so the unblocking
        // reply goes back to them.
        if (par.EstEmploye) t.EmployeSetId ??= par.EmployeId;
        t.ModifieLe = DateTime.Now;
        Tracer(db, id, "Bloquee", par, motif.Trim());
        await db.SaveChangesAsync();
        Signaler(id);
    }

    // ---------------------------------------------------------------- clôtures

    public async Task DeclarerFaiteAsync(Guid id, string? commentaire, ActeurTache par)
    {
        using var db = _db();
        // Steps are included because the closing rule needs the step count and the count of ticked
        // steps.
        var t = await db.Taches.Include(x => x.Etapes).FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new TacheRefuseeException("Cette tâche n'existe plus.");
        ExigerDetenteur(t, par);

        // Du travail écrit depuis la dernière remise en cours compte comme avancement.
        var preuves = await db.TacheEvenements.AsNoTracking().Where(e => e.TacheId == id).ToListAsync();
        var travaille = !string.IsNullOrWhiteSpace(commentaire) ||
            preuves.Any(e => e.Type == "PointAvancement" && e.Le >= DerniereRemiseEnCours(preuves));
        // Attachment types come from the media database. If that database fails, the set is empty,
        // so a required photo or voice note reads as missing.
        var types = await TypesPiecesAsync(id);
        // Le refus de clôture vient de la règle unique de l'AvancementTache : la vue et le
        // bouton disent la même chose.
        var raison = AvancementTache.RaisonRefusCloture(t, t.Etapes.Count,
            t.Etapes.Count(e => e.CocheeLe != null), travaille,
            types.Contains(PreuvesTache.Photo), types.Contains(PreuvesTache.NoteVocale));
        if (raison != null) throw new TacheRefuseeException(raison);

        var maintenant = DateTime.Now;
        if (!string.IsNullOrWhiteSpace(commentaire))
            Tracer(db, id, "PointAvancement", par, commentaire.Trim());
        // Closing an unowned, untaken task fills in owner, taker and take time, so the task keeps
        // a full record as if it had been taken just now.
        t.EmployeSetId ??= par.EmployeId;
        t.PriseParEmployeId ??= par.EmployeId;
        t.PriseLe ??= maintenant;
        t.TermineeLe = maintenant;
        t.TermineeParEmployeId = par.EmployeId;
        t.ModifieLe = maintenant;

        // Validation is skipped when the closer is the holder (EstTitulaire), even if
        // ValidationAdmin is set.
        if (t.ValidationAdmin && !par.EstTitulaire)
        {
            t.Statut = StatutsTache.AValider;
            Tracer(db, id, "DeclareeFaite", par, "En attente de la validation du titulaire");
        }
        else
        {
            t.Statut = StatutsTache.Faite;
            Tracer(db, id, "DeclareeFaite", par, null);
        }
        await db.SaveChangesAsync();
        Signaler(id);
    }

    /// <summary>
    /// Example: refused at 10:00 and reopened at 14:00 gives 14:00. A progress note at 13:00 then
    /// no longer counts, but one at 14:05 does. With neither event, DateTime.MinValue lets every
    /// note count.
    /// </summary>
    static DateTime DerniereRemiseEnCours(List<TacheEvenementSet> evts)
    {
        // The cast to DateTime? makes Max return null on an empty sequence instead of throwing.
        var remise = evts.Where(e => e.Type is "Refusee" or "Rouverte").Max(e => (DateTime?)e.Le);
        return remise ?? DateTime.MinValue;
    }

    public async Task ValiderAsync(Guid id, ActeurTache par)
    {
        using var db = _db();
        var t = await Charger(db, id);
        // Only a task declared done by a non-holder reaches AValider. TermineeLe and
        // TermineeParEmployeId were already set at that point and stay as they are.
        if (t.Statut != StatutsTache.AValider)
            throw new TacheRefuseeException("Cette tâche n'attend pas de validation.");
        t.Statut = StatutsTache.Faite;
        t.ModifieLe = DateTime.Now;
        Tracer(db, id, "Validee", par, null);
        await db.SaveChangesAsync();
        Signaler(id);
    }

    public async Task RefuserAsync(Guid id, string motif, ActeurTache par)
    {
        if (string.IsNullOrWhiteSpace(motif))
            throw new TacheRefuseeException("Le motif du refus est obligatoire.");
        using var db = _db();
        var t = await Charger(db, id);
        if (t.Statut != StatutsTache.AValider)
            throw new TacheRefuseeException("Cette tâche n'attend pas de validation.");
        // The refusal reason is mandatory here, unlike reopening, and it is stored through
        // RemettreEnCours.
        RemettreEnCours(t, motif);
        Tracer(db, id, "Refusee", par, motif.Trim());
        await db.SaveChangesAsync();
        Signaler(id);
    }

    /// <summary>
    /// Rouvre une tâche close : elle repart devant son titulaire, le motif reste au fil et le
    /// compteur de refus monte.
    /// </summary>
    public async Task RouvrirAsync(Guid id, string? motif, ActeurTache par)
    {
        using var db = _db();
        var t = await Charger(db, id);
        // Open tasks are refused first. Cancelled tasks are then excluded, so only done tasks
        // (Faite) can be reopened.
        if (StatutsTache.EstOuvert(t.Statut))
            throw new TacheRefuseeException("Cette tâche n'est pas close: elle ne s'ouvre pas.");
        if (t.Statut == StatutsTache.Annulee)
            throw new TacheRefuseeException("Une tâche annulée se recrée depuis la règle, pas par un retour arrière.");

        var maintenant = DateTime.Now;
        // The task returns to whoever had taken it: in progress if PriseParEmployeId is set,
        // otherwise to do.
        t.Statut = t.PriseParEmployeId != null ? StatutsTache.EnCours : StatutsTache.AFaire;
        // Reopening increments the same refusal counter as RefuserAsync, and the reminder level is
        // reset so reminders start over.
        t.NbRefus++;
        t.DernierMotifRefus = string.IsNullOrWhiteSpace(motif) ? null : Tronquer(motif.Trim(), 500);
        t.TermineeLe = null;
        t.TermineeParEmployeId = null;
        t.NiveauRelance = 0;
        t.ModifieLe = maintenant;
        Tracer(db, id, "Rouverte", par, motif is { Length: > 0 } m ? m.Trim() : null);
        await db.SaveChangesAsync();
        Signaler(id);
    }

    /// <summary>
    /// Shared by RefuserAsync: same state reset as reopening, with a reason that is always present.
    /// </summary>
    static void RemettreEnCours(TacheSet t, string motif)
    {
        t.Statut = t.PriseParEmployeId != null ? StatutsTache.EnCours : StatutsTache.AFaire;
        t.NbRefus++;
        t.DernierMotifRefus = Tronquer(motif.Trim(), 500);
        t.TermineeLe = null;
        t.TermineeParEmployeId = null;
        t.NiveauRelance = 0;
        t.ModifieLe = DateTime.Now;
    }

    public async Task DebloquerAsync(Guid id, string? reponse, ActeurTache par)
    {
        using var db = _db();
        var t = await Charger(db, id);
        if (t.Statut != StatutsTache.Bloquee)
            throw new TacheRefuseeException("Cette tâche n'est pas bloquée.");
        // Unblocking follows the same rule as reopening: back in progress if someone had taken the
        // task, otherwise back to do.
        t.Statut = t.PriseParEmployeId != null ? StatutsTache.EnCours : StatutsTache.AFaire;
        t.MotifBlocage = null;
        t.NiveauRelance = 0;
        t.ModifieLe = DateTime.Now;
        Tracer(db, id, "Debloquee", par, string.IsNullOrWhiteSpace(reponse) ? null : reponse.Trim());
        await db.SaveChangesAsync();
        Signaler(id);
    }

    // ---------------------------------------------------------------- changements d'état

    public async Task AffecterAsync(Guid id, DestinataireTache destinataire, ActeurTache par)
    {
        using var db = _db();
        var t = await Charger(db, id);
        if (!StatutsTache.EstOuvert(t.Statut))
            throw new TacheRefuseeException("Cette tâche est close.");
        t.Destinataire = destinataire.ToString();
        // Assigning to a non-employee destination clears the owner and makes the assignment
        // non-firm.
        t.EmployeSetId = destinataire.Genre == GenreDestinataire.Employe ? destinataire.Id : null;
        t.AffectationFerme = destinataire.Genre == GenreDestinataire.Employe;
        // Changer de destinataire en cours de route: le nouveau repart à zéro.
        if (t.Statut == StatutsTache.EnCours && t.EmployeSetId != t.PriseParEmployeId)
        {
            t.Statut = StatutsTache.AFaire;
            t.PriseParEmployeId = null;
            t.PriseLe = null;
        }
        // Reassigning and rescheduling both restart the reminder cycle from zero.
        t.NiveauRelance = 0;
        t.DerniereRelance = null;
        t.ModifieLe = DateTime.Now;
        var marque = t.EmployeSetId is { } emp ? " " + SuiviTaches.MarqueEmploye(emp) : "";
        Tracer(db, id, "Reaffectee", par, $"→ {destinataire}{marque}");
        await db.SaveChangesAsync();
        Signaler(id);
    }

    public async Task ReprogrammerAsync(Guid id, DateTime programmeeLe, DateTime? echeance, ActeurTache par)
    {
        // Checked before loading. A due date equal to the programmed date is accepted.
        if (echeance is { } e2 && e2 < programmeeLe)
            throw new TacheRefuseeException("L'échéance doit suivre la date de programmation.");
        using var db = _db();
        var t = await Charger(db, id);
        if (!StatutsTache.EstOuvert(t.Statut))
            throw new TacheRefuseeException("Cette tâche est close.");
        t.ProgrammeeLe = programmeeLe;
        t.Echeance = echeance;
        t.NiveauRelance = 0;
        t.DerniereRelance = null;
        t.ModifieLe = DateTime.Now;
        Tracer(db, id, "Reprogrammee", par, $"visible le {programmeeLe:dd/MM HH:mm}" +
            (echeance is { } el ? $", échéance {el:dd/MM HH:mm}" : ", sans échéance"));
        await db.SaveChangesAsync();
        Signaler(id);
    }

    public async Task AnnulerAsync(Guid id, string? motif, ActeurTache par)
    {
        using var db = _db();
        var t = await Charger(db, id);
        if (!StatutsTache.EstOuvert(t.Statut))
            throw new TacheRefuseeException("Cette tâche est déjà close.");
        t.Statut = StatutsTache.Annulee;
        // TermineeLe also records the cancellation time. RouvrirAsync refuses to reopen a
        // cancelled task.
        t.TermineeLe = DateTime.Now;
        t.ModifieLe = DateTime.Now;
        Tracer(db, id, "Annulee", par, string.IsNullOrWhiteSpace(motif) ? null : motif.Trim());
        await db.SaveChangesAsync();
        Signaler(id);
    }

    public async Task CommenterAsync(Guid id, string texte, ActeurTache par)
    {
        // A blank comment is ignored silently rather than refused, and no signal is sent.
        if (string.IsNullOrWhiteSpace(texte)) return;
        using var db = _db();
        var t = await Charger(db, id);
        // Un collègue ne consigne rien dans la tâche d'un autre.
        if (par.EstEmploye) ExigerDetenteur(t, par);
        // An employee's comment is journaled as a progress note, so it counts as work for
        // DeclarerFaiteAsync. Others' comments are plain comments.
        Tracer(db, id, par.EstEmploye ? "PointAvancement" : "Commentaire", par, texte.Trim());
        t.ModifieLe = DateTime.Now;
        await db.SaveChangesAsync();
        Signaler(id);
    }

    /// <summary>Trace « Vue » pour l'employé sur chaque tâche qu'il n'a pas encore vue depuis sa dernière affectation.</summary>
    public async Task MarquerVuesAsync(IReadOnlyCollection<Guid> ids, int employeId)
    {
        if (ids.Count == 0) return;
        using var db = _db();
        // One query loads the events of every task in the list. They are then split by task and
        // sorted by time in memory for SuiviTaches.EstVue.
        var evenements = await db.TacheEvenements.AsNoTracking()
            .Where(e => ids.Contains(e.TacheId)).ToListAsync();
        var nonVues = ids.Where(id => !SuiviTaches.EstVue(
            evenements.Where(e => e.TacheId == id).OrderBy(e => e.Le).ToList(), employeId)).ToList();
        if (nonVues.Count == 0) return;
        // "Vue" events are journaled for the employee, but TacheModifiee is not raised, so marking
        // tasks seen does not refresh the lists.
        foreach (var id in nonVues) Tracer(db, id, "Vue", ActeurTache.Employe(employeId), null);
        await db.SaveChangesAsync();
    }

    public async Task RelancerAsync(Guid id, ActeurTache par)
    {
        using var db = _db();
        var t = await Charger(db, id);
        if (!StatutsTache.EstOuvert(t.Statut))
            throw new TacheRefuseeException("Cette tâche est close.");
        // Only DerniereRelance is updated. NiveauRelance is left as it is.
        t.DerniereRelance = DateTime.Now;
        t.ModifieLe = DateTime.Now;
        Tracer(db, id, "Relancee", par, "Relance du titulaire");
        await db.SaveChangesAsync();
        Signaler(id);
    }

    // ---------------------------------------------------------------- pièces

    public async Task<int> AjouterPieceAsync(Guid id, string type, byte[] contenu, string? contentType,
        int dureeSecondes, ActeurTache par)
    {
        if (contenu is null || contenu.Length == 0)
            throw new TacheRefuseeException("Fichier vide.");
        if (contenu.Length > TaillePieceMax)
            throw new TacheRefuseeException("Fichier trop volumineux (8 Mo au plus).");
        // Only photos and voice notes are accepted, which are the two proof types read by
        // DeclarerFaiteAsync.
        if (type is not (PreuvesTache.Photo or PreuvesTache.NoteVocale))
            throw new TacheRefuseeException("Type de pièce inconnu.");
        // This context is only used to check that the task exists and that an employee holds it.
        // It is disposed before the media write.
        using (var aEdit = _db())
        {
            var t = await Charger(aEdit, id);
            if (par.EstEmploye) ExigerDetenteur(t, par);
        }

        // The content goes to the media database in its own save. The journal entry follows in a
        // separate context, once the piece has been stored.
        using var db = new MediaDbContext();
        var piece = new TachePieceSet { TacheId = id, Type = type, Contenu = contenu, ContentType = contentType,
            DureeSecondes = dureeSecondes, EmployeSetId = par.EmployeId, CreeLe = DateTime.Now };
        db.TachePieces.Add(piece);
        await db.SaveChangesAsync();
        using (var edit = _db())
        {
            Tracer(edit, id, "PieceJointe", par, type == PreuvesTache.Photo ? "Photo" : $"Note vocale ({dureeSecondes} s)");
            await edit.SaveChangesAsync();
        }
        Signaler(id);
        // The identifier is available because the save on the media context filled it in.
        return piece.Id;
    }

    /// <summary>Types des pièces jointes à la tâche ; vide si la base des médias ne répond pas.</summary>
    public async Task<HashSet<string>> TypesPiecesAsync(Guid id)
    {
        // Any failure of the media database gives an empty set instead of an exception.
        try
        {
            using var db = new MediaDbContext();
            var tous = await db.TachePieces.AsNoTracking().Where(p => p.TacheId == id)
                .Select(p => p.Type).Distinct().ToListAsync();
            return tous.ToHashSet();
        }
        catch { return []; }
    }

    static async Task<TacheSet> Charger(AppDbContext db, Guid id) =>
        await db.Taches.FirstOrDefaultAsync(x => x.Id == id)
        ?? throw new TacheRefuseeException("Cette tâche n'existe plus.");

    /// <summary>
    /// Un employé ne touche que la tâche dont il a la main ; une tâche sans détenteur reste
    /// ouverte à tous.
    /// </summary>
    static void ExigerDetenteur(TacheSet t, ActeurTache par)
    {
        // Non-employee actors pass every holder check.
        if (!par.EstEmploye) return;
        // An unowned task (null EmployeSetId) is open to any employee.
        if (t.EmployeSetId is { } emp && emp != par.EmployeId)
            throw new TacheRefuseeException("Cette tâche est confiée à un collègue.");
    }

    /// <summary>Le premier geste sur une tâche à faire est la prendre: on l'inscrit une fois pour toutes.</summary>
    static void PasserEnCoursSiAFaire(AppDbContext db, TacheSet t, ActeurTache par, DateTime maintenant)
    {
        // Only employees take tasks this way, and only from to-do. Unlike PrendreAsync, it leaves
        // the employee's other in-progress tasks as they are. The caller saves.
        if (t.Statut != StatutsTache.AFaire || !par.EstEmploye) return;
        t.Statut = StatutsTache.EnCours;
        t.EmployeSetId ??= par.EmployeId;
        t.PriseParEmployeId = par.EmployeId;
        t.PriseLe = maintenant;
        Tracer(db, t.Id, "Prise", par, null);
    }

    /// <summary>
    /// Only queues the event on the context. Nothing is written until the caller saves, so the row
    /// changes and the events are stored together.
    /// </summary>
    internal static void Tracer(AppDbContext db, Guid tacheId, string type, ActeurTache par, string? texte) =>
        db.TacheEvenements.Add(new TacheEvenementSet
        {
            TacheId = tacheId, Le = DateTime.Now, Type = type,
            Auteur = par.Auteur, EmployeSetId = par.EmployeId,
            Texte = texte is null ? null : Tronquer(texte, 2000),
        });

    /// <summary>
    /// Cuts by UTF-16 character count: a 350-character title with max 300 keeps its first 300
    /// characters. Shorter strings are returned as they are.
    /// </summary>
    internal static string Tronquer(string s, int max) => s.Length <= max ? s : s[..max];
}
