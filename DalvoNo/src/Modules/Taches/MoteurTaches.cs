using System.Globalization;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Taches.Reglementation;
using DalvoNo.Modules.Taches.Reglementation.Documents;
using Microsoft.EntityFrameworkCore;
using NotifAlerte = DalvoNo.Modules.Core.Notifications.NotificationsOfficineService;

namespace DalvoNo.Modules.Taches;

/// <summary>
/// Le moteur du distributeur de tâches : détecter ce qu'il y a à faire,
/// répartir, relancer, escalader au titulaire, compte-rendu.
///
/// <para>Plusieurs instances peuvent le faire tourner : le verrou ne peut pas
/// être en mémoire, il est en base.</para>
///
/// <para>Unités d'œuvre : une étape en panne ne casse pas la passe.</para>
/// </summary>
public partial class MoteurTaches
{
    /// <summary>
    /// La clé du verrou consultatif : une seule passe à la fois, quelle que
    /// soit l'instance.
    /// </summary>
    public const long CleVerrou = 6003390942563288403L;

    /// <summary>
    /// Au-delà de ce silence depuis la dernière passe, une passe de relais
    /// est nécessaire.
    /// </summary>
    public static readonly System.TimeSpan AgentSilencieux = System.TimeSpan.FromMinutes(5);

    /// <summary>Trente jours de silence après une annulation.</summary>
    public static readonly System.TimeSpan SilenceApresAnnulation = System.TimeSpan.FromDays(30);

    private readonly Func<AppDbContext> _db;
    private readonly IReadOnlyList<IVeilleurTaches> _veilleurs;
    private readonly Func<string, IReadOnlyList<NotifAlerte.ElementAlerte>, Task> _telegram;
    private readonly Func<string, CancellationToken, Task<string>>? _resumeurIA;

    // La date de la dernière détection de chaque veilleur.
    private readonly Dictionary<string, DateTime> _derniereDetection = new();

    /// <param name="veilleurs">
    /// Les détecteurs ; par défaut, tous les veilleurs connus.
    /// </param>
    /// <param name="telegram">
    /// L'envoi de l'escalade et du compte-rendu — injectable.
    /// </param>
    public MoteurTaches(
        Func<AppDbContext> db,
        IReadOnlyList<IVeilleurTaches>? veilleurs = null,
        Func<string, IReadOnlyList<NotifAlerte.ElementAlerte>, Task>? telegram = null,
        Func<string, CancellationToken, Task<string>>? resumeurIA = null,
        Func<ChifaOfficineContext>? chifa = null)
    {
        _db = db;
        _veilleurs = veilleurs ?? VeilleursTaches.Tous(chifa);
        _telegram = telegram ?? EnvoyerTelegramParDefaut;
        _resumeurIA = resumeurIA;
    }

    private static Task EnvoyerTelegramParDefaut(string entete,
        IReadOnlyList<NotifAlerte.ElementAlerte> elements)
        => new NotificationsOfficineService(new PharmacistNotifier(null))
            .DeclencherLotTelegramAsync(entete, elements);

    // ------------------------------------------------------------------
    // Le relais de l'hôte.
    // ------------------------------------------------------------------

    /// <summary>
    /// Une passe de relais est-elle nécessaire ?
    ///
    /// <para>Oui si aucune passe n'a jamais été enregistrée, ou si la
    /// dernière (<c>ReglagesTaches.DernierePasse</c>) date de plus de
    /// <see cref="AgentSilencieux"/>.</para>
    /// </summary>
    public static async Task<bool> RelaisNecessaireAsync(
        Func<AppDbContext> db, DateTime maintenant, CancellationToken ct = default)
    {
        await using AppDbContext ctx = db();
        DateTime? derniere = await ctx.ReglagesTaches.AsNoTracking()
            .Select(r => r.DernierePasse).FirstOrDefaultAsync(ct);
        return derniere is null || maintenant - derniere.Value > AgentSilencieux;
    }

    // ------------------------------------------------------------------
    // Une passe.
    // ------------------------------------------------------------------

    /// <summary>
    /// Une passe complète. <paramref name="forcer"/> : vérification à la
    /// demande, transmise aux veilleurs.
    /// </summary>
    public async Task<RapportPasseTaches> PasserAsync(
        DateTime maintenant, bool forcer = false, CancellationToken ct = default)
    {
        RapportPasseTaches rapport = new();

        // ----- Le verrou inter-processus, d'abord, dans sa propre
        // connexion : qui ne l'obtient pas repart.
        await using AppDbContext verrou = _db();
        // Advisory locks belong to the session, so the connection is opened explicitly and held
        // for the whole pass. Without this, EF Core could close and reopen the connection between
        // calls, and the lock would be dropped or orphaned on a pooled connection.
        await verrou.Database.OpenConnectionAsync(ct);
        // pg_try_advisory_lock returns at once with false when another session holds the key; it
        // does not wait. A pass that arrives second gives up instead of queuing behind the first.
        if (!await verrou.Database
                .SqlQueryRaw<bool>("SELECT pg_try_advisory_lock({0}) AS \"Value\"", CleVerrou)
                .SingleAsync(ct))
        {
            rapport.RaisonSaut = "un autre moteur travaille";
            return rapport;
        }
        try
        {
            // The work uses a second context so that saves and failures in the steps never touch
            // the connection that holds the lock.
            await using AppDbContext db = _db();

            ReglagesTachesSet reglages = await AssurerReglagesAsync(db, ct);
            if (!reglages.TachesActives)
            {
                rapport.RaisonSaut = "tâches de l'officine désactivées";
                // The early returns inside this try still go through the finally below, so every
                // exit that got the lock also releases it.
                return rapport;   // le finally du bloc externe relâche le verrou
            }
            // La formule, après le bouton de l'officine.
            if (!FormuleOfficine.EmployesInclus)
            {
                rapport.RaisonSaut = "tâches hors formule (gestion des employés non incluse)";
                return rapport;
            }
            Dictionary<string, TacheRoutageSet> routages = await AssurerRoutagesAsync(db, ct);

            // Executee is set only once the lock is held and both switches allow work. A report
            // with RaisonSaut and Executee false means nothing was done.
            rapport.Executee = true;

            // ----- Moteur coupé : on ne crée plus, on fait marcher l'existant.
            rapport.CreationCoupee = !reglages.MoteurActif;

            // ----- L'échéancier réglementaire, avant la détection.
            if (_veilleurs.Any(v => v is Taches.Reglementation.VeilleurEcheances))
            {
                // The regulatory schedule is created and carried forward before the watchers run,
                // so the deadline watcher reads today's schedule rather than the previous one.
                await Etape(rapport, "échéancier réglementaire",
                    async () =>
                    {
                        await EcheancierReglementaire.AssurerAsync(db, maintenant, ct);
                        await EcheancierReglementaire.ReporterAsync(db, maintenant, ct);
                    });
            }

            // ----- Les veilleurs : ce qui doit être fait.
            foreach (IVeilleurTaches v in _veilleurs)
                await Etape(rapport, $"veilleur {v.Type}",
                    () => DetecterEtAppliquerAsync(db, v, routages, maintenant,
                        forcer, reglages.MoteurActif, rapport, ct));

            // ----- Les routines du jour.
            await Etape(rapport, "routines",
                () => CreerOccurrencesAsync(db, maintenant, rapport, ct));

            // ----- Affecter les non affectées.
            await Etape(rapport, "affectation",
                () => AffecterAsync(db, routages, maintenant, rapport, ct));

            // ----- Relancer / escalader.
            await Etape(rapport, "relances",
                () => RelancerAsync(db, routages, reglages, maintenant, rapport, ct));

            // Owner alerts run only when Telegram escalation is enabled. Reminders and escalation
            // levels above still advance when it is off.
            if (reglages.EscaladeTelegram)
                await Etape(rapport, "alertes titulaire",
                    () => AlerterTitulaireAsync(db, maintenant, ct));

            // ----- Le compte-rendu du soir.
            await Etape(rapport, "compte-rendu",
                () => CompteRenduAsync(db, reglages, maintenant, rapport, ct));

            // La preuve que le moteur tourne.
            reglages.DernierePasse = DateTime.Now;
            // This saves the DernierePasse stamp that RelaisNecessaireAsync reads. If it is not
            // reached, for example on cancellation, the next check sees the engine as silent.
            await db.SaveChangesAsync(ct);

            return rapport;
        }
        finally
        {
            // Le verrou vit dans la connexion qui l'a posé : on le relâche
            // dans la même, sinon un verrou orphelin reste tenu.
            try
            {
                await verrou.Database.ExecuteSqlRawAsync(
                    "SELECT pg_advisory_unlock({0})", CleVerrou);
            }
            catch
            {
                // Le serveur a déjà refermé la connexion : le verrou
                // tombe avec elle.
            }
        }
    }

    /// <summary>
    /// Une unité d'œuvre : ses pannes sont comptées, pas propagées.
    /// </summary>
    private static async Task Etape(RapportPasseTaches rapport, string nom,
        Func<Task> action)
    {
        // Cancellation is rethrown so that stopping the host stops the whole pass. Any other
        // failure is recorded, and the pass moves on to the next step.
        try { await action(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // GetBaseException keeps the innermost message, such as the database error wrapped in
            // a DbUpdateException, which is usually the informative one.
            rapport.Erreurs.Add($"{nom} : {ex.GetBaseException().Message}");
            // Les changements refusés ne sont pas rejoués par les enregistrements suivants.
            if (ex is DbUpdateException { Entries.Count: > 0 } echec)
                foreach (var e in echec.Entries[0].Context.ChangeTracker.Entries().ToList())
                    e.State = e.State == EntityState.Added ? EntityState.Detached : EntityState.Unchanged;
        }
    }

    // ------------------------------------------------------------------
    // Réglages et routage — créés au premier besoin, tolérants à la
    // concurrence (deux instances qui les demandent ensemble).
    // ------------------------------------------------------------------

    public static async Task<ReglagesTachesSet> AssurerReglagesAsync(AppDbContext db,
        CancellationToken ct = default)
    {
        ReglagesTachesSet? r = await db.ReglagesTaches.FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (r is not null) return r;

        r = new ReglagesTachesSet();
        db.ReglagesTaches.Add(r);
        // Two instances can both see no row and both insert id 1. The loser's save fails on the
        // key, and it adopts the row that won.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException)
        {
            // L'autre instance l'a créé juste avant : on relit le sien.
            db.ChangeTracker.Clear();
            // The tracker is cleared before the re-read, otherwise the failed Added entity would
            // be retried on the next save from this context.
            r = await db.ReglagesTaches.FirstAsync(x => x.Id == 1, ct);
        }
        return r;
    }

    /// <summary>
    /// Le routage, une ligne par type de tâche. Crée les types qui manquent.
    /// </summary>
    public static async Task<Dictionary<string, TacheRoutageSet>> AssurerRoutagesAsync(
        AppDbContext db, CancellationToken ct = default)
    {
        List<TacheRoutageSet> existants = await db.TachesRoutage.ToListAsync(ct);
        // Type codes are matched without regard to case, so a row stored as "routine" still counts
        // as present for the code "Routine".
        Dictionary<string, TacheRoutageSet> parType = existants.ToDictionary(
            r => r.Type, r => r, StringComparer.OrdinalIgnoreCase);

        List<TypeTache> manquants = TypesTaches.Tous
            .Where(t => !parType.ContainsKey(t.Code)).ToList();
        if (manquants.Count > 0)
        {
            foreach (TypeTache t in manquants)
            {
                TacheRoutageSet r = RoutageParDefaut(t);
                db.TachesRoutage.Add(r);
                parType[t.Code] = r;
            }
            try { await db.SaveChangesAsync(ct); }
            catch (DbUpdateException)
            {
                // The same race as for the settings. After a conflict the whole table is re-read,
                // so the dictionary holds tracked database rows and not the discarded defaults.
                db.ChangeTracker.Clear();
                existants = await db.TachesRoutage.ToListAsync(ct);
                parType = existants.ToDictionary(r => r.Type, r => r,
                    StringComparer.OrdinalIgnoreCase);
            }
        }
        return parType;
    }

    public static TacheRoutageSet RoutageParDefaut(TypeTache t) => new()
    {
        Type = t.Code,
        Actif = true,
        Destinataires = t.DestinatairesParDefaut,
        Seuil = t.SeuilParDefaut,
        DelaiRelanceMinutes = t.DelaiRelanceParDefaut,
        DelaiEscaladeMinutes = t.DelaiEscaladeParDefaut,
        MaxTachesOuvertes = t.MaxOuvertesParDefaut,
        ModifieLe = DateTime.Now,
    };

    /// <summary>
    /// Lookup falls back from the type's row to the "Manuelle" row, then to an in-memory default
    /// that is never saved.
    /// </summary>
    private static TacheRoutageSet RoutagePour(
        Dictionary<string, TacheRoutageSet> routages, string type)
        => routages.TryGetValue(type, out TacheRoutageSet? r) ? r
           : routages.TryGetValue("Manuelle", out TacheRoutageSet? m) ? m
           : RoutageParDefaut(TypesTaches.Trouver("Manuelle"));

    /// <summary>Ce qu'un « terminé » dit des conditions accomplies.</summary>
    private static string DescriptionFermeture(string type) => type switch
    {
        "InstanceChifaEnAttente" => "L'instance n'est plus en attente (réglée ou supprimée).",
        "CaisseNonCloturee" => "La session de caisse a été clôturée.",
        "FactureFournisseurEchue" => "Les règlements couvrent la part échue du solde.",
        "RejetChifaACorriger" => "Plus aucun rejet à corriger.",
        "RuptureProduit" => "Plus aucun produit vendu ces 30 derniers jours n'est à zéro.",
        "ManquantClient" => "Tous les produits attendus sont commandés.",
        "LotPeremptionProche" => "Plus aucun lot concerné en stock.",
        "EcheanceReglementaire" => "L'échéance a été reportée dans l'échéancier réglementaire (fait, ou nouvelle date saisie).",
        "ReglementationARenseigner" => "Toutes les obligations actives de l'échéancier ont une date.",
        "AppelClientChronique" => "Le patient a renouvelé son traitement (nouvelle délivrance CHIFA), ou il s'est épuisé depuis plus de 30 jours.",
        _ => "La condition a disparu.",
    };

    // ------------------------------------------------------------------
    // Les routines du jour : même générateur, même acheminement.
    // ------------------------------------------------------------------

    /// <summary>
    /// Une occurrence par routine due aujourd'hui, de clé (routine, jour) :
    /// rejouée, la passe ne recrée pas une occurrence déjà là.
    /// </summary>
    private static async Task CreerOccurrencesAsync(AppDbContext db, DateTime maintenant,
        RapportPasseTaches rapport, CancellationToken ct)
    {
        var modeles = await db.TachesRecurrentes.AsNoTracking().Where(r => r.Actif).ToListAsync(ct);
        if (modeles.Count == 0) return;

        // (modèle, instant dû) des routines dues ce jour.
        var dues = modeles
            .Select(m => (Modele: m, Due: RecurrencesTaches.OccurrenceDuJour(m, maintenant)))
            .Where(x => x.Due is not null)
            .ToList();
        if (dues.Count == 0) return;

        // The key is (routine id, calendar day), so a pass replayed the same day finds the
        // existing occurrence and skips it. This is what makes the step idempotent.
        var cles = dues.Select(x => RecurrencesTaches.Cle(x.Modele.Id, maintenant.Date)).ToList();
        var idsRoutines = dues.Select(x => (int?)x.Modele.Id).ToList();

        // La fiche réglementaire liée à chaque routine, quand elle existe.
        var echeances = await db.EcheancesReglementaires.AsNoTracking()
            .Where(e => e.Code != null && idsRoutines.Contains(e.RecurrenteId))
            .Select(e => new { e.RecurrenteId, e.Code })
            .ToListAsync(ct);
        // Only codes with a known document are kept. If several schedule rows point at the same
        // routine, the first one wins.
        Dictionary<int, string> fiches = echeances
            .Where(e => DocumentsReglementaires.Existe(e.Code))
            .GroupBy(e => e.RecurrenteId!.Value)
            .ToDictionary(g => g.Key, g => g.First().Code!);

        // Les occurrences déjà créées ne sont pas refaites.
        HashSet<string> existantes = (await db.Taches.AsNoTracking()
                .Where(t => t.Cle != null && cles.Contains(t.Cle)).Select(t => t.Cle!)
                .ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);

        foreach (var (modele, due) in dues)
        {
            // This rebuilds the same key that was queried above, so the membership check matches
            // what was stored.
            string cle = RecurrencesTaches.Cle(modele.Id, maintenant.Date);
            // The set is not updated inside the loop. A duplicate among the due routines would
            // need two models with the same id, which the key rules out.
            if (existantes.Contains(cle)) continue;
            var nt = new NouvelleTache
            {
                Type = "Routine",
                Cle = cle,
                Titre = modele.Titre,
                Consigne = modele.Consigne,
                Destinataire = DestinataireTache.Lire(modele.Destinataire),
                ProgrammeeLe = due,           // l'instant dû, pas le jour + midi
                Echeance = modele.DureeMinutes > 0 ? due!.Value.AddMinutes(modele.DureeMinutes) : null,
                Priorite = modele.Priorite,
                ValidationAdmin = modele.ValidationAdmin,
                PreuveExigee = modele.PreuveExigee,
                Etapes = RecurrencesTaches.Etapes(modele.Etapes),
                Origine = "Recurrente",
                RecurrenteId = modele.Id,
                ObjetType = fiches.ContainsKey(modele.Id) ? "Fiche" : null,
                ObjetId = fiches.TryGetValue(modele.Id, out string? code) ? code : null,
            };

            // Construire may already assign an employee, so the "Affectee" trace is added only
            // when a post was set at creation.
            TacheSet t = TachesService.Construire(nt, ActeurTache.Moteur);
            db.Taches.Add(t);
            TachesService.Tracer(db, t.Id, "Creee",
                ActeurTache.Moteur, RecurrencesTaches.Decrire(modele));
            if (t.EmployeSetId is int posteAffecte)
                TachesService.Tracer(db, t.Id, "Affectee",
                    ActeurTache.Moteur, $"→ {t.Destinataire} {SuiviTaches.MarqueEmploye(posteAffecte)}");
            rapport.Occurrences++;
        }

        // One save per step. A failure here loses every occurrence of this pass, and the next pass
        // recreates them, since their keys were not stored.
        await db.SaveChangesAsync(ct);
    }

    // ------------------------------------------------------------------
    // L'affectation : chez l'employé le plus disponible et le moins chargé.
    // Une affectation déjà valide n'est pas touchée.
    // ------------------------------------------------------------------

    private static async Task AffecterAsync(AppDbContext db,
        Dictionary<string, TacheRoutageSet> routages, DateTime maintenant,
        RapportPasseTaches rapport, CancellationToken ct)
    {
        // Tasks for the owner, tasks with a locked assignment, and tasks already at reminder level
        // 2 or above are left out. From level 2 on, reassignment is no longer this step's job.
        var taches = await db.Taches
            .Where(t => t.Statut == "AFaire"
                        && !t.AffectationFerme
                        && t.Destinataire != "titulaire"
                        && t.NiveauRelance < 2
                        && t.ProgrammeeLe <= maintenant)
            .ToListAsync(ct);
        if (taches.Count == 0) return;

        var equipe = await EquipeTaches.ChargerAsync(db, maintenant, avecDroits: true, ct: ct);
        Dictionary<int, CandidatTache> candidats = equipe
            .ToDictionary(m => m.Id, m => m.EnCandidat());
        // Loads are kept apart from the candidates and updated in the loop, so each assignment in
        // this pass counts against the next choice.
        Dictionary<int, int> charges = equipe
            .ToDictionary(m => m.Id, m => m.Charge);

        // Higher priority first, then the oldest, so the scarce available staff go to the most
        // urgent tasks.
        foreach (TacheSet t in taches.OrderByDescending(t => t.Priorite).ThenBy(t => t.CreeLe))
        {
            TypeTache type = TypesTaches.Trouver(t.Type);

            // A current assignee who is still available and holds the rights is kept, even if
            // someone else is now less loaded.
            if (t.EmployeSetId is int dejaPoste
                && candidats.TryGetValue(dejaPoste, out CandidatTache? pose)
                && RepartiteurTaches.EstDisponible(pose)
                && RepartiteurTaches.ADroit(pose, type))
                continue;   // l'affectation est bonne : on n'y touche plus

            // Une tâche de règle suit l'ordre des destinataires de son
            // routage ; les autres, leur propre destinataire.
            IReadOnlyList<DestinataireTache> ordre =
                t.Origine != "Regle" || type.DestinataireParTache
                    ? new[] { DestinataireTache.Lire(t.Destinataire) }
                    : DestinataireTache.LireListe(
                        RoutagePour(routages, t.Type).Destinataires);
            // Candidates are rebuilt for every task so that the distributor sees the loads as they
            // stand after the previous assignments.
            List<CandidatTache> aujourdHui = candidats.Values
                .Select(m => new CandidatTache
                {
                    EmployeId = m.EmployeId, Nom = m.Nom, RoleId = m.RoleId,
                    Actif = m.Actif, Present = m.Present,
                    DansSesHoraires = m.DansSesHoraires, EnConge = m.EnConge,
                    Droits = m.Droits,
                    Charge = charges.TryGetValue(m.EmployeId, out int c) ? c : 0,
                })
                .ToList();

            AffectationTache cible = RepartiteurTaches.Affecter(
                ordre, type, aujourdHui, t.EmployePrefereId);

            // When nobody is available, an existing assignment stays in place rather than being
            // cleared. A move to the owner still goes ahead.
            if (cible.EmployeId is null && t.EmployeSetId is not null
                && cible.Destinataire.Genre != GenreDestinataire.Titulaire)
                continue;   // on garde l'affectation tant que personne d'autre n'est disponible

            if (cible.EmployeId == t.EmployeSetId
                && cible.Destinataire.ToString() == t.Destinataire)
                continue;   // rien ne change : pas de ligne de bruit dans le journal

            // Refaire une affectation, c'est libérer la charge de l'ancien.
            if (t.EmployeSetId is int ancien && charges.ContainsKey(ancien))
                charges[ancien]--;

            t.EmployeSetId = cible.EmployeId;
            // An employee target with no chosen person becomes the whole team, so the task stays
            // visible while it waits for someone to take it.
            t.Destinataire = cible.Destinataire.Genre == GenreDestinataire.Employe
                             && cible.EmployeId is null
                             ? DestinataireTache.Equipe.ToString()
                             : cible.Destinataire.ToString();
            t.ModifieLe = maintenant;

            if (cible.EmployeId is int aposte)
            {
                charges[aposte] = (charges.TryGetValue(aposte, out int c) ? c : 0) + 1;
                string nom = candidats.TryGetValue(aposte, out CandidatTache? p) ? p.Nom : "";
                TachesService.Tracer(db, t.Id, "Affectee",
                    ActeurTache.Moteur, $"→ {nom} {SuiviTaches.MarqueEmploye(aposte)}");
                rapport.Affectees++;
            }
            else
                TachesService.Tracer(db, t.Id, "Affectee",
                    ActeurTache.Moteur, cible.Destinataire.Genre == GenreDestinataire.Titulaire
                        ? "→ titulaire" : "→ en attente d'un preneur");
        }

        await db.SaveChangesAsync(ct);
    }

    // ------------------------------------------------------------------
    // Relancer, escalader.
    // ------------------------------------------------------------------

    private async Task RelancerAsync(AppDbContext db,
        Dictionary<string, TacheRoutageSet> routages, ReglagesTachesSet reglages,
        DateTime maintenant, RapportPasseTaches rapport, CancellationToken ct)
    {
        var ouvertes = await db.Taches
            .Where(t => (t.Statut == "AFaire" || t.Statut == "EnCours")
                        && t.ProgrammeeLe <= maintenant)
            .ToListAsync(ct);
        if (ouvertes.Count == 0) return;

        // Collectées pour UNE notification « ces tâches-là », pas une par tâche.
        var escaladees = new List<(TacheSet T, double Minutes)>();

        foreach (TacheSet t in ouvertes)
        {
            TacheRoutageSet routage = RoutagePour(routages, t.Type);
            DecisionRelance d = RelancesTaches.Evaluer(t, maintenant,
                routage.DelaiRelanceMinutes, routage.DelaiEscaladeMinutes);
            if (d.Action == ActionRelance.Rien) continue;

            // The level, time and ModifieLe are written for every non-empty decision. Evaluer must
            // rely on them to avoid repeating the same action on the next pass.
            t.NiveauRelance = d.NouveauNiveau;
            t.DerniereRelance = maintenant;
            t.ModifieLe = maintenant;

            switch (d.Action)
            {
                case ActionRelance.Rappeler:
                    TachesService.Tracer(db, t.Id, "Relancee",
                        ActeurTache.Moteur, $"Rappel n° {d.NouveauNiveau}");
                    rapport.Rappels++;
                    break;

                case ActionRelance.OuvrirAEquipe:
                    TachesService.Tracer(db, t.Id, "OuverteEquipe",
                        ActeurTache.Moteur, "Pas prise à temps : proposée à toute l'équipe en poste");
                    // Opening the task to the team drops the assignee. The recipient is widened
                    // only when it named a single employee, and role or owner recipients are left
                    // unchanged.
                    t.EmployeSetId = null;                  // l'affectation s'en va
                    if (DestinataireTache.Lire(t.Destinataire).Genre == GenreDestinataire.Employe)
                        t.Destinataire = DestinataireTache.Equipe.ToString();
                    rapport.Rappels++;
                    break;

                case ActionRelance.EscaladerTitulaire:
                    TachesService.Tracer(db, t.Id, "Escaladee",
                        ActeurTache.Moteur,
                        // On dit si le message Telegram part : sinon on lit
                        // « Titulaire prévenu » et on se demande pourquoi rien
                        // n'a sonné.
                        reglages.EscaladeTelegram ? "Titulaire prévenu sur Telegram"
                                                  : "Titulaire prévenu");
                    // Lateness runs from the later of the scheduled and created times. For
                    // example, a task created at 08:00 and scheduled for 10:00, seen at 11:30,
                    // reports 90 minutes.
                    escaladees.Add((t, (maintenant - (t.ProgrammeeLe > t.CreeLe ? t.ProgrammeeLe : t.CreeLe))
                        .TotalMinutes));
                    rapport.Escalades++;
                    break;
            }
        }

        // The escalations are saved before Telegram is called. A failed send leaves the task
        // escalated without a retry, and a slow send holds no changes open.
        await db.SaveChangesAsync(ct);

        // Un seul message pour toutes les escalades, après l'enregistrement :
        // un envoi qui traîne ne tient pas la base.
        if (escaladees.Count > 0 && reglages.EscaladeTelegram)
        {
            // Names are fetched only for tasks that still have an assignee; the others read
            // "personne ne l'a prise".
            Dictionary<int, string> noms = await EquipeTaches.NomsAsync(db,
                escaladees.Where(e => e.T.EmployeSetId is not null)
                          .Select(e => e.T.EmployeSetId!.Value), ct);
            var elements = escaladees.Select(e => new NotifAlerte.ElementAlerte
            {
                Ligne = $"• {e.T.Titre} — {(e.T.EmployeSetId is int p && noms.TryGetValue(p, out string? nm) ? (e.T.Statut == "EnCours" ? $"{nm}, en retard" : $"{nm}, pas prise") : "personne ne l'a prise")} ({SuiviTaches.DelaiLisible(e.Minutes)})",
                CleUnicite = $"tache-escalade:{e.T.Id:N}",
            }).ToList();
            await _telegram("⏰ Tâches en souffrance", elements);
        }
    }

    // ------------------------------------------------------------------
    // Le compte-rendu d'équipe. Daté (DernierCompteRendu) AVANT l'envoi :
    // il part une fois par jour.
    // ------------------------------------------------------------------

    private async Task CompteRenduAsync(AppDbContext db, ReglagesTachesSet reglages,
        DateTime maintenant, RapportPasseTaches rapport, CancellationToken ct)
    {
        if (!reglages.CompteRenduSoir) return;
        if (maintenant.TimeOfDay < reglages.HeureCompteRendu) return;
        // The report is sent at most once per calendar day, at or after the set hour.
        if (reglages.DernierCompteRendu?.Date >= maintenant.Date) return;

        // The date is stamped and saved before building and sending. A send failure therefore does
        // not cause the report to be resent on every five-minute pass the same evening.
        reglages.DernierCompteRendu = maintenant;
        await db.SaveChangesAsync(ct);

        TachesLectures lectures = new(_db);
        SuiviEquipe suivi = await lectures.SuiviAsync(maintenant.Date, ct);

        List<string> lignes = CompteRenduTaches.Construire(suivi, maintenant);
        // An empty report sends nothing, but the day stays marked as done.
        if (lignes.Count == 0) return;

        // Le résumé de l'IA passe en tête ; un résumeur indisponible ne prive
        // pas le titulaire de son bilan.
        if (_resumeurIA is not null)
        {
            try
            {
                // Any failure of the summarizer, including cancellation, is swallowed here, and
                // the report goes out without the summary.
                string? resume = await _resumeurIA(
                    string.Join("\n", lignes), ct);
                if (!string.IsNullOrWhiteSpace(resume))
                    lignes.Insert(0, "🧑\u200D⚕\uFE0F " + resume.Trim());
            }
            catch { /* sans IA, la carte part seule */ }
        }

        var elements = lignes.Select((l, i) => new NotifAlerte.ElementAlerte
        {
            Ligne = l,
            CleUnicite = $"taches-cr:{maintenant.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}:{i}",
        }).ToList();
        await _telegram($"📊 Tâches de l'équipe — {maintenant:dd/MM/yyyy}", elements);

        rapport.CompteRenduEnvoye = true;
    }
}
