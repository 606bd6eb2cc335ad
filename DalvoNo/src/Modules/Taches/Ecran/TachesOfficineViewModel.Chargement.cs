/*
 * Loads and refreshes the panels of the task screen and carries out the owner's actions on them.
 * ChargerAsync reads recipients first, then the follow-up, the settings and the activity feed;
 * later steps read the name dictionaries and routing options that the recipient step fills. Each
 * action (GesteAsync, CreerAsync, BasculerActivationAsync, EnregistrerReglagesAsync,
 * AnalyserMaintenantAsync) checks rights or input, calls a service, reports through Signaler, then
 * reloads the panels it touched. Settings are loaded under _chargementReglages, so pushing stored
 * values into bound properties does not count as a user edit.
 */
using System.Windows.Threading;
using Prism.Commands;
using DalvoNo.Core.Base;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using FilEvt = DalvoNo.Modules.Taches.FilActivite;

namespace DalvoNo.Modules.Taches.Ecran;

public partial class TachesOfficineViewModel
{
    /// <summary>
    /// Occupe disables the refresh and analyse commands for the duration and is always cleared in
    /// finally. An exception in any awaited step skips the remaining steps and lands in the single
    /// catch, so _charge is set only after every step has run.
    /// </summary>
    public async Task ChargerAsync()
    {
        Occupe = true;
        Message = null;
        try
        {
            // Must come first: it fills _nomsEmployes, _nomsRoles and DestinatairesRoutage, which
            // the renaming in RafraichirSuiviAsync, the routing options and the recurring list of
            // ChargerReglagesAsync all read.
            await ChargerDestinatairesAsync();
            await RafraichirSuiviAsync();
            await ChargerReglagesAsync();
            // L'échéancier se charge avec les autres volets, tant qu'il n'a pas de modification en cours.
            if (Reglementation.NbModifiees == 0)
                try { await Reglementation.ChargerAsync(Destinataires.ToList(), _nomsEmployes); }
                catch (Exception ex) { Signaler(MessageErreur(ex, "Échéancier réglementaire illisible"), erreur: true); }
            // The feed is rebuilt from scratch: both lists are emptied and the marker goes back
            // one day, so RafraichirFilAsync reads the last 24 hours again instead of only what
            // follows the previous marker.
            Fil.Clear();
            _filBrut.Clear();
            _repereFil = DateTime.Now.AddDays(-1);
            await RafraichirFilAsync();
            // Only from here on do Periode changes and task-modification events trigger a refresh.
            _charge = true;
        }
        catch (Exception ex)
        {
            Signaler(MessageErreur(ex, "Chargement impossible"), erreur: true);
        }
        finally
        {
            Occupe = false;
        }
    }

    /// <summary>Même vocabulaire que l'écran où l'employé coche ses tâches, pour qu'un titulaire régulier ne réapprenne pas.</summary>
    public ObservableCollection<OptionTache<string>> Destinataires { get; } = [];

    /// <summary>
    /// Builds the recipient choices shared by the creation form and the routing settings, and the
    /// id-to-name dictionaries used to label stored recipients.
    /// </summary>
    private async Task ChargerDestinatairesAsync()
    {
        var employes = await AssistantTaches.EmployesActifsAsync(() => new AppDbContext());
        var roles = await _reglages.RolesAsync();
        // ToDictionary throws on a duplicate Id; the exception propagates to the catch in
        // ChargerAsync.
        _nomsEmployes = employes.ToDictionary(e => e.Id, e => e.NomComplet);
        _nomsRoles = roles.ToDictionary(r => r.Id, r => r.Nom);

        // L'équipe et le titulaire d'abord, puis chaque employé et chaque rôle, chacun avec son émoji.
        var options = new List<OptionTache<string>>
        {
            new() { Valeur = DestinataireTache.Equipe.ToString(), Libelle = "👥 L'équipe en poste (le moins chargé)" },
            new() { Valeur = DestinataireTache.Titulaire.ToString(), Libelle = "⚕ Le titulaire" },
        };
        // Each option's Valeur is the string form of a DestinataireTache, which is what is stored
        // and what LibelleDestinataire and DestinataireTache.Lire read back.
        options.AddRange(employes.Select(e => new OptionTache<string> { Valeur = DestinataireTache.Employe(e.Id).ToString(), Libelle = "👤 " + e.NomComplet }));
        options.AddRange(roles.Select(r => new OptionTache<string> { Valeur = DestinataireTache.Role(r.Id).ToString(), Libelle = "🏷 Rôle : " + r.Nom }));

        // The creation form's choice is remembered by value before the list is rebuilt, then the
        // option with the same value is picked again; if it no longer exists, the first entry (the
        // team) is taken, which always exists since two fixed options come first.
        string choixCreation = NvDestinataire?.Valeur;
        Destinataires.Clear();
        foreach (var o in options) Destinataires.Add(o);
        NvDestinataire = options.FirstOrDefault(o => o.Valeur == choixCreation) ?? Destinataires[0];

        DestinatairesRoutage.Clear();
        // The routing list starts with an empty value labelled "none"; EnregistrerReglagesAsync
        // drops empty values, so choosing it leaves that slot out of the saved destinations.
        DestinatairesRoutage.Add(new OptionTache<string> { Valeur = "", Libelle = "— aucun —" });
        foreach (var o in options) DestinatairesRoutage.Add(o);
    }

    /// <summary>Résout un destinataire stocké vers un libellé — sans aller en base à chaque case de grille.</summary>
    public string LibelleDestinataire(string valeur)
    {
        // Unknown names fall back to the id: an employee 7 missing from the dictionary gives
        // "Employé #7", a missing role 3 gives "Rôle 3". Any genre other than employee, role or
        // titulaire is shown as "Équipe".
        var d = DestinataireTache.Lire(valeur);
        return d.Genre switch
        {
            GenreDestinataire.Employe => _nomsEmployes.TryGetValue(d.Id, out var n) ? n : $"Employé #{d.Id}",
            GenreDestinataire.Role => "Rôle " + (_nomsRoles.TryGetValue(d.Id, out var r) ? r : d.Id.ToString(CultureInfo.InvariantCulture)),
            GenreDestinataire.Titulaire => "Titulaire",
            _ => "Équipe",
        };
    }

    /// <summary>
    /// Refreshes the employee column and the task list for the chosen period, keeping the current
    /// selections where they still exist.
    /// </summary>
    private async Task RafraichirSuiviAsync()
    {
        // The period is a number of days back from today's midnight: 0 means since this morning, 7
        // means since midnight seven days ago; no period counts as 0.
        int jours = Periode?.Valeur ?? 0;
        var debut = DateTime.Today.AddDays(-jours);
        var suivi = await _lectures.SuiviAsync(debut);

        // The list is refilled with new objects, so the previous selection is found again by
        // EmployeId and Nom. _rechargeEmployes makes the setter store the value without filtering
        // while Clear empties the list.
        var selection = EmployeSelectionne;
        _rechargeEmployes = true;
        try
        {
            Employes.Clear();
            foreach (var e in suivi.Employes) Employes.Add(e);
            // Writing the backing field skips the setter's Filtrer, which runs once at the end;
            // the three notifications below stand in for what the setter would have raised.
            _employeSelectionne = selection == null ? null
                : Employes.FirstOrDefault(e => e.EmployeId == selection.EmployeId && e.Nom == selection.Nom);
        }
        finally { _rechargeEmployes = false; }
        RaisePropertyChanged(nameof(EmployeSelectionne));
        RaisePropertyChanged(nameof(TitreListe));
        RaisePropertyChanged(nameof(AEmployeSelectionne));

        // Only lines whose label starts with "Rôle" are rebuilt, with LibelleDestinataire
        // supplying the role name read at load time instead of its number.
        _toutes = suivi.Taches.Select(t => t.DestinataireLibelle.StartsWith("Rôle") ? Renommer(t) : t).ToList();
        Filtrer();
    }

    /// <summary>« Rôle 3 » ne dit rien à la caissière qui regarde cet écran — on y met le nom du rôle lu au chargement.</summary>
    private TacheLigne Renommer(TacheLigne t) => new()
    {
        Id = t.Id, Type = t.Type, TypeLibelle = t.TypeLibelle, Icone = t.Icone, Titre = t.Titre,
        Consigne = t.Consigne, Statut = t.Statut, Priorite = t.Priorite, Origine = t.Origine,
        CreeLe = t.CreeLe, ProgrammeeLe = t.ProgrammeeLe, Echeance = t.Echeance, TermineeLe = t.TermineeLe,
        EnRetard = t.EnRetard, Programmee = t.Programmee, Avancement = t.Avancement,
        EtapesTotal = t.EtapesTotal, EtapesCochees = t.EtapesCochees,
        Destinataire = t.Destinataire, DestinataireLibelle = LibelleDestinataire(t.Destinataire),
        EmployeSetId = t.EmployeSetId, EmployeNom = t.EmployeNom,
        AffectationFerme = t.AffectationFerme, ValidationAdmin = t.ValidationAdmin, PreuveExigee = t.PreuveExigee,
        MotifBlocage = t.MotifBlocage, DernierMotifRefus = t.DernierMotifRefus, NbRefus = t.NbRefus,
        NiveauRelance = t.NiveauRelance, DerniereRelance = t.DerniereRelance, FermeeParLaBase = t.FermeeParLaBase,
        FermetureAuto = t.FermetureAuto, ObjetType = t.ObjetType, ObjetId = t.ObjetId,
        CompteurInitial = t.CompteurInitial, CompteurRestant = t.CompteurRestant, UniteCompteur = t.UniteCompteur,
        Etapes = t.Etapes, PiecesPhoto = t.PiecesPhoto, PiecesVocales = t.PiecesVocales, PhotoIds = t.PhotoIds,
        BlocageInfo = t.BlocageInfo, CreeParEmployeId = t.CreeParEmployeId, APrendre = t.APrendre,
    };

    /// <summary>
    /// The whole follow-up read last time; Filtrer narrows it in memory without going back to the
    /// database.
    /// </summary>
    private List<TacheLigne> _toutes = [];

    /// <summary>
    /// Filters _toutes in two stages, by the selected employee line and then by the status filter,
    /// orders the result and keeps the task selection if it is still listed.
    /// </summary>
    private void Filtrer()
    {
        var jour = DateTime.Today;
        var debut = jour.AddDays(-(Periode?.Valeur ?? 0));
        IEnumerable<TacheLigne> taches = _toutes;

        var emp = EmployeSelectionne;
        if (emp != null)
        {
            // An employee line with an id shows the tasks that employee has taken; a line without
            // id named "Titulaire" shows unassigned tasks addressed to the titulaire; any other
            // line without id shows the remaining unassigned tasks.
            if (emp.EmployeId is int id)
                taches = taches.Where(t => t.EmployeSetId == id);
            else if (emp.Nom == "Titulaire")   // ligne « Titulaire » : les tâches adressées au titulaire
                taches = taches.Where(t => t.EmployeSetId == null && t.Destinataire == "titulaire");
            else                                // ligne « Équipe » : les tâches non nominatives (équipe + autres rôles)
                taches = taches.Where(t => t.EmployeSetId == null && t.Destinataire != "titulaire");
        }

        // No filter and any unknown value behave as "ouvertes": open and not scheduled, while
        // "programmees" is the scheduled share of open tasks. "faites" uses the period start: with
        // 7 days, tasks finished since midnight a week ago.
        taches = (Filtre?.Valeur ?? "ouvertes") switch
        {
            "retard" => taches.Where(t => t.EnRetard),
            "decision" => taches.Where(t => t.Statut == "Bloquee" || t.Statut == "AValider"),
            "programmees" => taches.Where(t => t.Programmee && DalvoNo.Models.StatutsTache.EstOuvert(t.Statut)),
            "faites" => taches.Where(t => t.Statut == "Faite" && t.TermineeLe >= debut),
            "toutes" => taches,
            _ => taches.Where(t => DalvoNo.Models.StatutsTache.EstOuvert(t.Statut) && !t.Programmee),
        };

        // The selection is kept by Id across the rebuild; if it is filtered out, Detail is
        // cleared, otherwise the detail is read again.
        var selection = TacheSelectionnee?.Id;
        TachesAffichees.Clear();
        foreach (var t in Ordonner(taches)) TachesAffichees.Add(t);

        // The backing field is written so the setter does not start its own detail load; the load
        // is started explicitly below, only when a task remains selected.
        _tacheSelectionnee = selection == null ? null : TachesAffichees.FirstOrDefault(t => t.Id == selection);
        RaisePropertyChanged(nameof(TacheSelectionnee));
        RaisePropertyChanged(nameof(ADetail));
        if (_tacheSelectionnee == null) Detail = null; else _ = ChargerDetailAsync();
    }

    /// <summary>Le plus urgent d'abord, puis ce qui attend une décision, ce qui est en retard, et la date.</summary>
    public static IEnumerable<TacheLigne> Ordonner(IEnumerable<TacheLigne> taches) =>
        taches.OrderBy(RangSuivi).ThenByDescending(t => t.Priorite)
              .ThenBy(t => t.Echeance ?? DateTime.MaxValue);

    /// <summary>
    /// Rank 0 is open with priority 2 or more, then blocked, then awaiting validation, then late,
    /// then everything else. The order of tests decides ties: a late task awaiting validation ranks
    /// 2, not 3. Within a rank, higher priority first, then the nearest due date, with tasks
    /// without one last through DateTime.MaxValue.
    /// </summary>
    private static int RangSuivi(TacheLigne t) => (t.Priorite >= 2 && DalvoNo.Models.StatutsTache.EstOuvert(t.Statut)) ? 0
        : t.Statut == "Bloquee" ? 1
        : t.Statut == "AValider" ? 2
        : t.EnRetard ? 3 : 4;

    /// <summary>
    /// Reads the detail of the selected task and prefills the reassignment and rescheduling fields
    /// from it.
    /// </summary>
    private async Task ChargerDetailAsync()
    {
        var sel = TacheSelectionnee;
        if (sel == null) { Detail = null; return; }
        try
        {
            var detail = await _lectures.DetailAsync(sel.Id);
            // The read is awaited, so the user may have picked another task meanwhile; a late
            // reply for an older task is dropped instead of overwriting the newer detail.
            if (TacheSelectionnee?.Id != sel.Id) return; // l'utilisateur a changé de tâche entre temps
            Detail = detail;
            // Les champs des gestes reprennent l'état de la tâche : détenteur, programmation, échéance.
            if (detail != null)
            {
                // The reassignment picker shows the current holder; if that holder is not among
                // the options, it is left empty and ReaffecterCommand stays disabled.
                DestinataireReaffectation = OptionDetenteur(Destinataires, detail.Tache);
                ReprogDate = detail.Tache.ProgrammeeLe.Date;
                ReprogHeure = detail.Tache.ProgrammeeLe.ToString("HH:mm", CultureInfo.InvariantCulture);
                ReechDate = detail.Tache.Echeance?.Date;
                // No due date leaves the due time blank rather than showing midnight.
                ReechHeure = detail.Tache.Echeance?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
            }
        }
        catch (Exception ex) { Signaler(MessageErreur(ex, "Détail illisible"), erreur: true); }
    }

    // ── Le journal de tout ────────────────

    private async Task RafraichirFilAsync()
    {
        try
        {
            // Reads up to 200 events since the marker; an empty reply leaves the list and the
            // marker untouched.
            var nouveaux = await _lectures.FilActiviteAsync(_repereFil, 200);
            if (nouveaux.Count == 0) return;

            // The marker moves to the newest date received, so the next tick asks only for what
            // follows it; the id set below drops any event already held, so one read twice is not
            // listed twice.
            _repereFil = nouveaux.Max(e => e.Le);
            var connus = _filBrut.Select(f => f.Id).ToHashSet();
            // Du plus ancien au plus récent, chacun passe DEVANT : la tête de liste est toujours le plus récent.
            foreach (var e in nouveaux.OrderBy(e => e.Le).ThenBy(e => e.Id))
                if (connus.Add(e.Id))
                {
                    // Each event records whether the viewer is admin when it arrives, for how the
                    // feed displays it.
                    e.VousEtesLeTitulaire = EstAdmin;
                    _filBrut.Insert(0, e);
                }
            // Only the 300 newest raw events are kept.
            if (_filBrut.Count > 300) _filBrut.RemoveRange(300, _filBrut.Count - 300);

            // Regrouper works on the raw list and only its first 80 entries reach the bound
            // collection.
            var regroupes = FilEvt.Regrouper(_filBrut).Take(80).ToList();
            Fil.Clear();
            foreach (var e in regroupes) Fil.Add(e);
        }
        catch { /* le volet de droite est cosmétique : on attend le prochain passage */ }
    }

    // ── Gestes du titulaire sur les tâches ─────────

    /// <param name="puisSuivanteAValider">Après une décision, la prochaine tâche « à valider » est sélectionnée,
    /// plutôt qu'une sélection qui retombe en tête de file après chaque geste.</param>
    private async Task GesteAsync(Func<Guid, Task> geste, string ok, bool viderTexte = false, bool puisSuivanteAValider = false)
    {
        // Runs an action on the selected task: nothing happens without a selection, and without
        // the modify right the refusal is shown instead.
        var tache = TacheSelectionnee;
        if (tache == null) return;
        TexteActionErreur = null;
        if (!PeutModifier)
        {
            Signaler("Vous n'avez pas le droit de modifier les tâches : demandez-le au titulaire (droit « Tâches ▸ Modifier »).", erreur: true);
            return;
        }
        // Chaque geste remplace le message de l'action précédente : sans ça, un « Déblocage impossible »
        // (tâche refusée) restait affiché à côté du statut « Bloquée » d'un déblocage qui venait, lui, de réussir.
        Message = null;
        try
        {
            // The service receives only the task id; a TacheRefuseeException from it is shown as
            // is, any other exception gets the "Action impossible" prefix.
            await geste(tache.Id);
            // Tâches coupées : le geste est enregistré, mais aucun poste ne le verra ; on le dit.
            Signaler(TachesActives ? ok : "Enregistré — mais les tâches sont désactivées : aucun poste ne le verra tant que l'administrateur ne les a pas réactivées.",
                     erreur: false);
            if (viderTexte) TexteAction = "";
            // The follow-up is reloaded so the list shows the new status, and Filtrer keeps the
            // selection by Id if the task is still listed.
            await RafraichirSuiviAsync();
            await RafraichirFilAsync();
            // Moves on only when the task left the list or is no longer awaiting validation: after
            // validating task A under "Bloquées / à valider", A disappears, so the first other
            // task awaiting validation is picked; if there is none, the current selection stays.
            if (puisSuivanteAValider
                && (TacheSelectionnee == null || (TacheSelectionnee.Id == tache.Id && TacheSelectionnee.Statut != "AValider")))
                TacheSelectionnee = TachesAffichees.FirstOrDefault(t => t.Statut == "AValider" && t.Id != tache.Id)
                    ?? TacheSelectionnee;
        }
        catch (TacheRefuseeException ex) { Signaler(ex.Message, erreur: true); }
        catch (Exception ex) { Signaler(MessageErreur(ex, "Action impossible"), erreur: true); }
    }

    /// <summary>Une photo s'ouvre dans la visionneuse ; toute autre pièce est écrite dans un fichier temporaire
    /// et ouverte par le programme associé.</summary>
    private async Task OuvrirPieceAsync(PieceLigne p)
    {
        // A piece with no content is skipped silently; read or write failures are reported as
        // "Pièce illisible".
        if (p == null) return;
        try
        {
            var contenu = await _lectures.PieceAsync(p.Id);
            if (contenu is not { } c) return;
            if (p.Type == "Photo")
            {
                ApercuPhoto.Afficher(c.Contenu, $"{Detail?.Tache.Titre} — photo de {p.Auteur}, {p.CreeLe:dd/MM HH:mm}");
                return;
            }
            // The extension is chosen from the content type so the shell picks the right program:
            // "audio/wav" gives tache-piece-{id}.wav and any other type .bin. The same piece
            // always maps to the same file name, so opening it again rewrites that file.
            string ext = c.ContentType switch { "image/png" => ".png", "image/jpeg" => ".jpg", "audio/wav" => ".wav", _ => ".bin" };
            string chemin = Path.Combine(Path.GetTempPath(), $"tache-piece-{p.Id}{ext}");
            await File.WriteAllBytesAsync(chemin, c.Contenu);
            // UseShellExecute hands the file to the program associated with its extension.
            Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true });
        }
        catch (Exception ex) { Signaler(MessageErreur(ex, "Pièce illisible"), erreur: true); }
    }

    // ── Créer ─────────────────────────────

    public DelegateCommand CreerCommand { get; }
    public DelegateCommand ViderFormulaireCommand { get; }

    public List<OptionTache<int>> Priorites { get; }
    public List<OptionTache<string>> Preuves { get; }
    public List<OptionTache<string>> Recurrences { get; }
    public ObservableCollection<JourOption> Jours { get; }

    /// <summary>
    /// Text fields start empty rather than null, so the trims and emptiness checks in CreerAsync
    /// have a string to work on.
    /// </summary>
    private string _nvTitre = "", _nvConsigne = "", _nvProgHeure = "", _nvEchHeure = "", _nvEtapes = "";
    public string NvTitre { get => _nvTitre; set { if (SetProperty(ref _nvTitre, value)) NvTitreErreur = null; } }
    public string NvConsigne { get => _nvConsigne; set => SetProperty(ref _nvConsigne, value); }
    public OptionTache<string> NvDestinataire { get => _nvDestinataire; set => SetProperty(ref _nvDestinataire, value); }
    public DateTime? NvProgDate { get => _nvProgDate; set => SetProperty(ref _nvProgDate, value); }
    public string NvProgHeure { get => _nvProgHeure; set => SetProperty(ref _nvProgHeure, value); }
    public DateTime? NvEchDate { get => _nvEchDate; set => SetProperty(ref _nvEchDate, value); }
    public string NvEchHeure { get => _nvEchHeure; set => SetProperty(ref _nvEchHeure, value); }
    public OptionTache<int> NvPriorite { get => _nvPriorite; set => SetProperty(ref _nvPriorite, value); }
    public OptionTache<string> NvPreuve { get => _nvPreuve; set => SetProperty(ref _nvPreuve, value); }
    public bool NvValidationAdmin { get => _nvValidation; set => SetProperty(ref _nvValidation, value); }
    public string NvEtapes { get => _nvEtapes; set => SetProperty(ref _nvEtapes, value); }

    private OptionTache<string> _nvRecurrence;
    public OptionTache<string> NvRecurrence
    {
        get => _nvRecurrence;
        set
        {
            // The four derived flags that show or hide the recurrence fields are raised only on a
            // real change.
            if (!SetProperty(ref _nvRecurrence, value)) return;
            RaisePropertyChanged(nameof(EstRecurrente));
            RaisePropertyChanged(nameof(EstHebdo));
            RaisePropertyChanged(nameof(EstMensuelle));
            RaisePropertyChanged(nameof(EstPonctuelle));
        }
    }
    /// <summary>
    /// The one-off option has an empty value, so an empty or missing choice means a single task.
    /// </summary>
    public bool EstRecurrente => !string.IsNullOrEmpty(NvRecurrence?.Valeur);
    public bool EstPonctuelle => !EstRecurrente;
    public bool EstHebdo => NvRecurrence?.Valeur == "Hebdomadaire";
    public bool EstMensuelle => NvRecurrence?.Valeur == "Mensuelle";
    private string _nvHeureRecurrence = "08:00";
    public string NvHeureRecurrence
    {
        get => _nvHeureRecurrence;
        set { if (SetProperty(ref _nvHeureRecurrence, value)) NvHeureRecurrenceErreur = null; }
    }

    private string _nvHeureRecurrenceErreur;
    public string NvHeureRecurrenceErreur
    {
        get => _nvHeureRecurrenceErreur;
        private set { if (SetProperty(ref _nvHeureRecurrenceErreur, value)) RaisePropertyChanged(nameof(ANvHeureRecurrenceErreur)); }
    }
    public bool ANvHeureRecurrenceErreur => NvHeureRecurrenceErreur != null;

    private string _heureCompteRenduErreur;
    public string HeureCompteRenduErreur
    {
        get => _heureCompteRenduErreur;
        private set { if (SetProperty(ref _heureCompteRenduErreur, value)) RaisePropertyChanged(nameof(AHeureCompteRenduErreur)); }
    }
    public bool AHeureCompteRenduErreur => HeureCompteRenduErreur != null;
    public int NvDureeMinutes { get => _nvDuree; set => SetProperty(ref _nvDuree, value); }
    public int NvJourDuMois { get => _nvJourMois; set => SetProperty(ref _nvJourMois, value); }

    /// <summary>
    /// Puts the creation form back to its defaults: the first entry of each list, scheduled today
    /// with no time, no due date, 08:00, 120 minutes, day 1 and no week day checked. Priorites,
    /// Preuves, Recurrences and Jours must already be built.
    /// </summary>
    private void ReinitialiserFormulaire()
    {
        NvTitre = ""; NvConsigne = ""; NvEtapes = "";
        NvProgDate = DateTime.Today; NvProgHeure = "";
        NvEchDate = null; NvEchHeure = "";
        NvPriorite = Priorites[0];
        NvPreuve = Preuves[0];
        NvValidationAdmin = false;
        NvRecurrence = Recurrences[0];
        NvHeureRecurrence = "08:00";
        NvDureeMinutes = 120;
        NvJourDuMois = 1;
        foreach (var j in Jours) j.Coche = false;
    }

    /// <summary>
    /// Creates either a routine or a one-off task from the form. Missing rights, an empty title, an
    /// unreadable routine time or a due date before the schedule stop here with a message and leave
    /// the form as typed.
    /// </summary>
    private async Task CreerAsync()
    {
        if (!PeutCreer)
        {
            Signaler("Vous n'avez pas le droit de créer des tâches : demandez-le au titulaire (droit « Tâches ▸ Créer »).", erreur: true);
            return;
        }
        if (string.IsNullOrWhiteSpace(NvTitre))
        {
            NvTitreErreur = "Le titre est obligatoire — ex. « Ranger la livraison ».";
            return;
        }
        Message = null;
        // Steps are parsed once from the free text and used by both branches: joined by newlines
        // for a routine, passed as a list for a one-off task.
        var etapes = RecurrencesTaches.Etapes(NvEtapes);
        string dest = NvDestinataire?.Valeur ?? DestinataireTache.Equipe.ToString();

        try
        {
            if (EstRecurrente)
            {
                // An unreadable routine time shows under its field and nothing is saved.
                if (!TryHeure(NvHeureRecurrence, out var heure))
                {
                    NvHeureRecurrenceErreur = "Heure illisible — ex. 08:00";
                    return;
                }
                // Week days become a bit mask by their Index: Monday (1) and Friday (5) give 2 +
                // 32 = 34. The day of month is clamped to 1..31 and a negative duration becomes 0.
                await _reglages.CreerRecurrenteAsync(new()
                {
                    Titre = NvTitre.Trim(),
                    Consigne = NvConsigne?.Trim(),
                    Frequence = NvRecurrence.Valeur,
                    JoursSemaine = Jours.Where(j => j.Coche).Aggregate(0, (m, j) => m | (1 << j.Index)),
                    // Jour du mois borné de 1 à 31.
                    JourDuMois = Math.Clamp(NvJourDuMois, 1, 31),
                    Heure = heure,
                    DureeMinutes = Math.Max(0, NvDureeMinutes),
                    Destinataire = dest,
                    Priorite = NvPriorite?.Valeur ?? 0,
                    ValidationAdmin = NvValidationAdmin,
                    PreuveExigee = NvPreuve?.Valeur ?? "Aucune",
                    Etapes = string.Join("\n", etapes),
                    Actif = true,
                });
                // Compares the current time of day with the routine time: created at 09:30 for
                // 08:00, the text says the first occurrence is tomorrow.
                Signaler(DateTime.Now.TimeOfDay > heure
                    ? "Routine créée — première occurrence demain (l'heure est passée aujourd'hui)."
                    : "Routine créée — l'occurrence du jour apparaîtra dans la minute.", erreur: false);
            }
            else
            {
                // A date without a readable time becomes midnight of that date; a blank due time
                // defaults to 18:00, so a due date alone means 18:00 that day.
                DateTime? prog = Combiner(NvProgDate, NvProgHeure);
                DateTime? ech = Combiner(NvEchDate, string.IsNullOrWhiteSpace(NvEchHeure) ? "18:00" : NvEchHeure);
                // Only a due date earlier than the schedule is rejected; equal times are accepted.
                if (ech != null && prog != null && ech < prog)
                {
                    Signaler("L'échéance doit suivre la date de programmation.", erreur: true);
                    return;
                }
                // A schedule that is not in the future is sent as null: today at midnight (date
                // with no time) creates a task that is due now rather than scheduled. The lifted
                // comparison also turns a null date into null.
                await _service.CreerAsync(new()
                {
                    Titre = NvTitre,
                    Consigne = NvConsigne,
                    Destinataire = DestinataireTache.Lire(dest),
                    ProgrammeeLe = prog > DateTime.Now ? prog : null,
                    Echeance = ech,
                    Priorite = NvPriorite?.Valeur ?? 0,
                    ValidationAdmin = NvValidationAdmin,
                    PreuveExigee = NvPreuve?.Valeur ?? "Aucune",
                    Etapes = etapes,
                    Origine = "Titulaire",
                }, Moi);
                Signaler(TachesActives
                    ? "Tâche créée pour " + NvDestinataire?.Libelle + "."
                    : "Enregistré — mais les tâches sont désactivées : aucun poste ne le verra tant que l'administrateur ne les a pas réactivées.", erreur: false);
            }
            // Runs only after a successful creation; ChargerReglagesAsync also reloads the
            // recurring list, so a new routine shows up there.
            ReinitialiserFormulaire();
            await RafraichirSuiviAsync();
            await ChargerReglagesAsync();
        }
        catch (TacheRefuseeException ex) { Signaler(ex.Message, erreur: true); }
        catch (Exception ex) { Signaler(MessageErreur(ex, "Création impossible"), erreur: true); }
    }

    // ── Réglages : l'agent et le routage ──

    public ObservableCollection<RoutageLigne> Routages { get; } = [];
    public ObservableCollection<OptionTache<string>> DestinatairesRoutage { get; } = [];
    public ObservableCollection<RecurrenteLigne> RecurrentesListe { get; } = [];

    /// <summary>
    /// Reads the stored settings into the bound properties, rebuilds one routing line per task type
    /// and then reloads the recurring list.
    /// </summary>
    private async Task ChargerReglagesAsync()
    {
        var s = await _reglages.LireAsync();
        _chargementReglages = true;
        try
        {
            // Tasks show as active only if they are stored as active and the formula includes
            // employee management.
            TachesActives = s.TachesActives && FormuleOfficine.EmployesInclus;
            MoteurActif = s.MoteurActif;
            EscaladeTelegram = s.EscaladeTelegram;
            CompteRenduSoir = s.CompteRenduSoir;
            // A stored time of 20:00 is shown as "20:00", the form TryHeure reads back on save.
            HeureCompteRendu = s.HeureCompteRendu.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        }
        finally { _chargementReglages = false; }
        // Reads the stored flag, not the displayed one: when the formula lacks employee management
        // but the flag is on, no deactivation date is shown.
        DesactiveesDepuis = s.TachesActives ? null : $"Désactivées depuis le {s.ModifieLe:dd/MM à HH:mm}.";
        RaisePropertyChanged(nameof(TelegramEtat));
        RaisePropertyChanged(nameof(TelegramConfigure));
        DernierePasse = s.DernierePasse is { } p ? $"Dernière analyse : {p:dd/MM HH:mm:ss}"
            : "Aucune analyse encore — l'agent ou un poste la fera dans la minute.";

        // Stored routings are keyed by type case-insensitively; a type with no stored routing gets
        // MoteurTaches.RoutageParDefaut. ToDictionary throws on a duplicate type.
        var routages = (await _lectures.RoutagesAsync()).ToDictionary(x => x.Type, StringComparer.OrdinalIgnoreCase);
        Routages.Clear();
        foreach (var type in TypesTaches.Tous)
        {
            var r = routages.TryGetValue(type.Code, out var v) ? v : MoteurTaches.RoutageParDefaut(type);
            var dests = DestinataireTache.LireListe(r.Destinataires);
            // The threshold sentence is cut at its first "{0}" into the text before and after the
            // number field. With no sentence and unit "jours", "Seuil : {0} jours" gives "Seuil :"
            // before and "jours" after; the singular ending is used only when that sentence also
            // splits into two parts.
            var phrase = (type.PhraseSeuil ?? "Seuil : {0} " + type.UniteSeuil).Split("{0}", 2);
            var phraseSingulier = type.PhraseSeuilSingulier?.Split("{0}", 2);
            var ligne = new RoutageLigne
            {
                Type = type.Code,
                Libelle = type.Libelle,
                Icone = type.Icone,
                UniteSeuil = type.UniteSeuil,
                Aide = type.AideSeuil,
                AvecSeuil = type.ParRegle && !type.SansSeuil,
                ParRegle = type.ParRegle,
                DestinataireParTache = type.DestinataireParTache,
                SeuilAvant = phrase[0].TrimEnd(),
                SeuilApresPluriel = phrase.Length > 1 ? phrase[1].TrimStart() : "",
                SeuilApresSingulier = phraseSingulier is { Length: 2 } ? phraseSingulier[1].TrimStart() : null,
                SeuilZero = type.SeuilZero,
                Actif = r.Actif,
                Principal = Option(dests.ElementAtOrDefault(0)),
                Secours = dests.Count > 1 ? Option(dests[1]) : DestinatairesRoutage.FirstOrDefault(),
                Seuil = r.Seuil,
                DelaiRelance = r.DelaiRelanceMinutes,
                DelaiEscalade = r.DelaiEscaladeMinutes,
                MaxOuvertes = r.MaxTachesOuvertes,
            };
            // Tout changement d'une ligne compte comme une modification des réglages.
            ligne.PropertyChanged += (_, _) => MarquerReglagesModifies();
            // The change handler is attached after the initializer has set every property, so
            // building the line does not mark the settings as modified.
            Routages.Add(ligne);
        }
        // Rien d'autre n'a bougé depuis la lecture : cet instant-là est le nouveau point de référence.
        ReglagesModifies = false;
        // ReglagesModifies was reset just above, once every line exists, so the reloaded values
        // become the new reference.
        await ChargerRecurrentesAsync();
    }

    /// <summary>
    /// Each line gets a callback that saves its active flag immediately, separate from the Save
    /// button of the settings.
    /// </summary>
    private async Task ChargerRecurrentesAsync()
    {
        RecurrentesListe.Clear();
        foreach (var r in await _lectures.RecurrentesAsync())
            RecurrentesListe.Add(new RecurrenteLigne(r, LibelleDestinataire(r.Destinataire),
                async l =>
                {
                    try
                    {
                        await _reglages.ActiverRecurrenteAsync(l.Id, l.Actif);
                        Signaler(l.Actif ? "Routine réactivée." : "Routine suspendue.", erreur: false);
                    }
                    catch (Exception ex) { Signaler(MessageErreur(ex, "Modification impossible"), erreur: true); }
                }));
    }

    /// <summary>
    /// Maps a stored recipient to its routing option; a null recipient or one no longer in the list
    /// falls back to the option whose value is "equipe", and to null if that is missing too.
    /// </summary>
    private OptionTache<string> Option(DestinataireTache? d)
        => (d == null ? null : DestinatairesRoutage.FirstOrDefault(o => o.Valeur == d.Value.ToString()))
           ?? DestinatairesRoutage.FirstOrDefault(o => o.Valeur == "equipe");

    // ── Activer / désactiver les tâches de l'officine ──

    /// <summary>Le titulaire coupe ou rallume les tâches de toute l'officine d'un geste.</summary>
    private async Task BasculerActivationAsync(bool actives)
    {
        // Only an admin may switch; turning on also requires employee management in the formula,
        // while turning off does not.
        if (!EstAdmin)
        {
            Signaler("Seul l'administrateur (session PIN admin) peut activer ou désactiver les tâches de l'officine.", erreur: true);
            return;
        }
        // La formule doit comprendre la gestion des employés pour activer les tâches.
        if (actives && !FormuleOfficine.EmployesInclus)
        {
            Signaler("Votre formule ne comprend pas la gestion des employés : les tâches de l'officine ne peuvent pas être activées.", erreur: true);
            return;
        }
        try
        {
            await _reglages.ActiverAsync(actives);
            TachesActives = actives;
            // Réactiver les tâches rallume aussi l'agent s'il n'a encore jamais tourné ;
            // on ne rallume pas un agent déjà passé puis coupé exprès.
            if (actives)
            {
                // The stored settings are read again to decide about the engine: it is turned on
                // only if it is off and has never run, keeping the stored escalation, report and
                // time.
                var s = await _reglages.LireAsync();
                if (!s.MoteurActif && s.DernierePasse == null)
                    await _reglages.SauverAsync(true, s.EscaladeTelegram, s.CompteRenduSoir, s.HeureCompteRendu);
            }
            Signaler(actives
                ? "Tâches de l'officine activées : les postes les prennent en compte dans la minute."
                : "Tâches de l'officine désactivées sur tous les postes : plus de fenêtre, de rappel ni d'alerte.", erreur: false);
            // Le poste de ce titulaire relit l'activation tout de suite.
            var poste = DalvoNo.Modules.Taches.Poste.TachesPosteService.Courant;
            // The current post re-reads the activation and recounts at once instead of waiting for
            // its own cycle.
            if (poste != null) { await poste.RelireActivationAsync(); await poste.RecompterAsync(); }
            await ChargerReglagesAsync();
        }
        catch (Exception ex) { Signaler(MessageErreur(ex, "Modification impossible"), erreur: true); }
    }

    public DelegateCommand EnregistrerReglagesCommand { get; }
    public DelegateCommand AnalyserCommand { get; }

    /// <summary>
    /// Saves the engine switches, then every routing line, and reloads so the screen shows what was
    /// stored.
    /// </summary>
    private async Task EnregistrerReglagesAsync()
    {
        if (!PeutModifier)
        {
            Signaler("Vous n'avez pas le droit de modifier les réglages : demandez-le au titulaire (droit « Tâches ▸ Modifier »).", erreur: true);
            return;
        }
        // The report time is checked before anything is saved, so an unreadable time saves neither
        // the switches nor the routings.
        if (!TryHeure(HeureCompteRendu, out var heure))
        {
            HeureCompteRenduErreur = "Heure illisible — ex. 20:00";
            return;
        }
        try
        {
            await _reglages.SauverAsync(MoteurActif, EscaladeTelegram, CompteRenduSoir, heure);
            // Principal and backup are joined into one list with empty values dropped: principal
            // team with backup "none" stores a single destination.
            await _reglages.SauverRoutagesAsync(Routages.Select(r => new TacheRoutageSet
            {
                Type = r.Type,
                Actif = r.Actif,
                Destinataires = DestinataireTache.EcrireListe(new[] { r.Principal?.Valeur, r.Secours?.Valeur }
                    .Where(v => !string.IsNullOrEmpty(v)).Select(v => DestinataireTache.Lire(v))),
                Seuil = r.Seuil,
                DelaiRelanceMinutes = r.DelaiRelance,
                DelaiEscaladeMinutes = r.DelaiEscalade,
                MaxTachesOuvertes = r.MaxOuvertes,
            }));
            Signaler("Réglages enregistrés.", erreur: false);
            ReglagesModifies = false;
            await ChargerReglagesAsync();
        }
        catch (Exception ex) { Signaler(MessageErreur(ex, "Enregistrement impossible"), erreur: true); }
    }

    private async Task AnalyserMaintenantAsync()
    {
        Occupe = true;
        try
        {
            // The pass runs on a thread-pool thread with its own database context factory, so the
            // screen stays responsive while Occupe is set.
            var rapport = await Task.Run(() => new MoteurTaches(() => new AppDbContext()).PasserAsync(DateTime.Now, true));
            // A pass that did not run is shown as an error, with its skip reason from
            // MessageAnalyse.
            Signaler(MessageAnalyse(rapport), erreur: !rapport.Executee);
            await RafraichirSuiviAsync();
            await ChargerReglagesAsync();
            await RafraichirFilAsync();
        }
        catch (Exception ex) { Signaler(MessageErreur(ex, "Analyse impossible"), erreur: true); }
        finally { Occupe = false; }
    }

    /// <summary>Le compte rendu dit ce que l'analyse a fait ; sans création, ce qu'elle a fermé et
    /// comment lui faire aussi créer les tâches.</summary>
    public static string MessageAnalyse(RapportPasseTaches rapport)
    {
        // Three outcomes: skipped with its reason, a full pass described by the report's own text,
        // or a pass that only closed tasks, with a hint on enabling creation and an error count
        // when there were any.
        if (!rapport.Executee)
            return "Analyse non faite : " + rapport.RaisonSaut + ".";
        if (!rapport.CreationCoupee)
            return $"Analyse faite : {rapport}.";
        string fermees = rapport.Fermees == 0 ? "aucune tâche à fermer"
            : CompteRenduTaches.Pluriel(rapport.Fermees, "tâche fermée", "tâches fermées") + " parce que c'est fait";
        return "Analyse faite, sans création : " + fermees
               + ". Pour que DalvoNo crée aussi les tâches, cochez d'abord « Analyser la pharmacie et créer les tâches automatiquement »."
               + (rapport.Erreurs.Count > 0 ? " (" + CompteRenduTaches.Pluriel(rapport.Erreurs.Count, "erreur", null) + ")" : "");
    }
    /// <summary>
    /// Accepts "08:00", "8:00" and "0800" after trimming; null is read as an empty string and
    /// fails.
    /// </summary>
    private static bool TryHeure(string texte, out TimeSpan heure)
        => TimeSpan.TryParseExact((texte ?? "").Trim(), ["hh\\:mm", "h\\:mm", "hhmm"], CultureInfo.InvariantCulture, out heure);

    /// <summary>
    /// A null date gives null; an empty or unreadable time keeps the date at midnight, so (today,
    /// "14h") gives today 00:00.
    /// </summary>
    private static DateTime? Combiner(DateTime? date, string heure)
    {
        if (date == null) return null;
        return TryHeure(heure, out var h) ? date.Value.Date + h : date.Value.Date;
    }
}
