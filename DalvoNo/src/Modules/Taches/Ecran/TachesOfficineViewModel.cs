/*
 * Core of the task screen's view model: services, rights read from ISecurityService, the message
 * banner and the wiring of every command in the constructor. Most commands pass a service call and
 * a confirmation text to GesteAsync; refuse and reopen require a reason in TexteAction, unblock
 * asks for confirmation when it is empty, and cancel always asks. Signaler shows a banner where
 * errors stay until closed and confirmations clear after six seconds unless a newer message
 * replaced them. An admin session, or no current user at all, counts as admin and holds every
 * right.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Employes;
using DalvoNo.Modules.Employes.Roles;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Taches.Poste;
using System.Collections.ObjectModel;
using System.Windows;

namespace DalvoNo.Modules.Taches.Ecran;

[SecureResource("Taches")]
public partial class TachesOfficineViewModel : BindableBase, INavigationAware, IDisposable
{
    private readonly ISecurityService _securite;
    /// <summary>
    /// Built on each access, so it always reflects the current session.
    /// </summary>
    private ActeurTache Moi => ActeurTache.Depuis(_securite);

    /// <summary>
    /// Drives RafraichirFilAsync every 30 seconds once started by OnNavigatedTo.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _minuteurFil = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly TachesLectures _lectures = new();
    private readonly TachesService _service = new();
    private readonly TachesReglages _reglages = new();
    /// <summary>
    /// Start point of the next feed read; ChargerAsync resets it to one day back.
    /// </summary>
    private DateTime _repereFil = DateTime.Now.AddDays(-1);
    private readonly List<EvenementLigne> _filBrut = [];

    /// <summary>Les noms des comptes et des profils lus en base : la consigne et l'avertissement du
    /// dessaisissement s'y écrivent au prénom, jamais « #3 ».</summary>
    private Dictionary<int, string> _nomsEmployes = [], _nomsRoles = [];
    /// <summary>
    /// Set once a full load has succeeded and cleared by Dispose; gates refreshes from Periode
    /// changes and modification events.
    /// </summary>
    private bool _charge;

    public TachesOfficineViewModel(ISecurityService securite)
    {
        _securite = securite;

        Periodes =
        [
            new OptionTache<int> { Valeur = 0, Libelle = "Aujourd'hui" },
            new OptionTache<int> { Valeur = 7, Libelle = "7 derniers jours" },
            new OptionTache<int> { Valeur = 30, Libelle = "30 derniers jours" },
        ];
        // The backing field is set directly so no refresh runs before anything is loaded.
        _periode = Periodes[0];
        Filtres =
        [
            new OptionTache<string> { Valeur = "ouvertes", Libelle = "Ouvertes" },
            new OptionTache<string> { Valeur = "retard", Libelle = "En retard" },
            new OptionTache<string> { Valeur = "decision", Libelle = "Bloquées / à valider" },
            new OptionTache<string> { Valeur = "programmees", Libelle = "Programmées" },
            new OptionTache<string> { Valeur = "faites", Libelle = "Faites (période)" },
            new OptionTache<string> { Valeur = "toutes", Libelle = "Toutes" },
        ];
        _filtre = Filtres[0];
        Priorites =
        [
            new OptionTache<int> { Valeur = 0, Libelle = "Normale" },
            new OptionTache<int> { Valeur = 1, Libelle = "Haute" },
            new OptionTache<int> { Valeur = 2, Libelle = "Urgente" },
        ];
        Preuves =
        [
            new OptionTache<string> { Valeur = "Aucune", Libelle = "Aucune preuve" },
            new OptionTache<string> { Valeur = "Commentaire", Libelle = "Un commentaire" },
            new OptionTache<string> { Valeur = "Photo", Libelle = "Une photo" },
            new OptionTache<string> { Valeur = "NoteVocale", Libelle = "Une note vocale" },
        ];
        Recurrences =
        [
            new OptionTache<string> { Valeur = "", Libelle = "Une seule fois" },
            new OptionTache<string> { Valeur = "Quotidienne", Libelle = "Chaque jour" },
            new OptionTache<string> { Valeur = "Hebdomadaire", Libelle = "Certains jours de la semaine" },
            new OptionTache<string> { Valeur = "Mensuelle", Libelle = "Chaque mois" },
        ];
        // Days are listed Monday first, but Index counts Sunday as 0 and Monday as 1; CreerAsync
        // uses Index as the bit position of the week mask.
        string[] noms = ["Lun", "Mar", "Mer", "Jeu", "Ven", "Sam", "Dim"];
        int[] index = [1, 2, 3, 4, 5, 6, 0];
        Jours = new ObservableCollection<JourOption>(Enumerable.Range(0, 7).Select(i => new JourOption { Index = index[i], Libelle = noms[i] }));
        // Needs Priorites, Preuves, Recurrences and Jours, which are all built above.
        ReinitialiserFormulaire();

        // ObservesProperty re-evaluates the can-execute test whenever Occupe changes, disabling
        // refresh during a load.
        RafraichirCommand = new DelegateCommand(
            async () => await ChargerAsync(),
            () => !Occupe).ObservesProperty(() => Occupe);
        ToutesCommand = new DelegateCommand(() => EmployeSelectionne = null);
        FermerMessageCommand = new DelegateCommand(() => Message = null);

        // The confirmation text is built when the command runs, so Prenom reads the task selected
        // at that moment.
        RelancerCommand = new DelegateCommand(async () => await GesteAsync(
            t => _service.RelancerAsync(t, Moi),
            "Relance envoyée à " + Prenom + "."));
        TelegramCommand = new DelegateCommand(() => Application.Current?.Dispatcher.InvokeAsync(
            () => PrincipalViewModel.RegionManager?.RequestNavigate("TabRegion", "NotificationsConfigView")));
        CommenterCommand = new DelegateCommand(async () => await GesteAsync(
            t => _service.CommenterAsync(t, TexteAction, Moi), "Commentaire ajouté.", viderTexte: true));
        ValiderCommand = new DelegateCommand(async () => await GesteAsync(
            t => _service.ValiderAsync(t, Moi), "Tâche validée.", puisSuivanteAValider: true));
        RefuserCommand = new DelegateCommand(async () =>
        {
            // An empty reason stops here with an error under the text field; no service call is
            // made.
            if (string.IsNullOrWhiteSpace(TexteAction))
            {
                TexteActionErreur = "Indiquez le motif : il est transmis à l'employé avec la tâche.";
                return;
            }
            await GesteAsync(t => _service.RefuserAsync(t, TexteAction, Moi), "Renvoyée à " + Prenom + ".",
                viderTexte: true, puisSuivanteAValider: true);
        });
        DebloquerCommand = new DelegateCommand(async () =>
        {
            // Without a reply the user must confirm, with No as the default answer; with text, it
            // goes straight to the service.
            if (string.IsNullOrWhiteSpace(TexteAction)
                && MessageBox.Show("Remettre la tâche à faire SANS réponse au blocage ?\n\nL'employé la retrouvera telle quelle, sans explication.",
                       "Tâches", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            await GesteAsync(t => _service.DebloquerAsync(t, TexteAction, Moi), "Réponse envoyée à " + Prenom + ", tâche remise à faire.", viderTexte: true);
        });
        RouvrirCommand = new DelegateCommand(async () =>
        {
            if (string.IsNullOrWhiteSpace(TexteAction))
            {
                TexteActionErreur = "Indiquez le motif : il est transmis à l'employé avec la tâche.";
                return;
            }
            await GesteAsync(t => _service.RouvrirAsync(t, TexteAction, Moi), "Renvoyée à " + Prenom + ".", viderTexte: true);
        });
        AnnulerCommand = new DelegateCommand(async () =>
        {
            if (MessageBox.Show("Annuler cette tâche ?\n\nElle disparaît des tâches ouvertes de l'employé ; le motif saisi lui est transmis.",
                    "Tâches", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await GesteAsync(t => _service.AnnulerAsync(t, TexteAction, Moi), "Tâche annulée.", viderTexte: true);
        });
        // Reassigns only to a different holder; the can-execute test uses the same ChoixChange
        // check and is re-evaluated when the choice or the detail changes.
        ReaffecterCommand = new DelegateCommand(async () =>
        {
            if (DestinataireReaffectation == null)
            {
                Signaler("Choisissez à qui confier la tâche.", erreur: true);
                return;
            }
            if (!ChoixChange(Detail?.Tache, DestinataireReaffectation.Valeur))
                return;
            var cible = DestinataireTache.Lire(DestinataireReaffectation.Valeur);
            // Le libellé porte un émoji et son espace ; seul le nom est lu par l'employé.
            string libelle = DestinataireReaffectation.Libelle;
            int espace = libelle.IndexOf(' ');
            // Drops an emoji prefix when the first space sits at index 1 or 2: "🏷 Rôle : X"
            // becomes "Rôle : X" (the emoji takes two UTF-16 chars); a label with no space there
            // is kept whole.
            string nom = espace is > 0 and <= 2 ? libelle[(espace + 1)..] : libelle;
            await GesteAsync(t => _service.AffecterAsync(t, cible, Moi), "Confiée à " + nom + ".");
        }, () => ChoixChange(Detail?.Tache, DestinataireReaffectation?.Valeur))
            .ObservesProperty(() => DestinataireReaffectation).ObservesProperty(() => Detail);
        ReprogrammerCommand = new DelegateCommand(async () =>
        {
            // No reschedule date means now; an unreadable time keeps the chosen date at midnight.
            DateTime prog = Combiner(ReprogDate, ReprogHeure) ?? DateTime.Now;
            DateTime? ech = Combiner(ReechDate, ReechHeure);
            await GesteAsync(t => _service.ReprogrammerAsync(t, prog, ech, Moi), "Tâche reprogrammée.");
        });

        OuvrirObjetCommand = new DelegateCommand(async () =>
        {
            var t = Detail?.Tache;
            if (t == null) return;
            // When the target screen does not open, the likely cause is stated instead of staying
            // silent.
            bool ouvert = await NavigationTaches.OuvrirAsync(t.ObjetType, t.ObjetId);
            if (!ouvert)
                // Droit manquant le plus souvent : on le dit plutôt que de rester muet.
                Signaler($"« {t.OuvrirLibelle} » n'a pas pu s'ouvrir : droit d'accès à cet écran manquant ?", erreur: true);
        });

        OuvrirPieceCommand = new DelegateCommand<PieceApercu>(async p => await OuvrirPieceAsync(p?.Piece));
        CreerCommand = new DelegateCommand(async () => await CreerAsync());
        ViderFormulaireCommand = new DelegateCommand(ReinitialiserFormulaire);
        EnregistrerReglagesCommand = new DelegateCommand(async () => await EnregistrerReglagesAsync());
        // Disabled while busy or while tasks are off, re-checked whenever either property changes.
        AnalyserCommand = new DelegateCommand(
            async () => await AnalyserMaintenantAsync(),
            () => !Occupe && TachesActives)
            .ObservesProperty(() => Occupe).ObservesProperty(() => TachesActives);
        // Interrupteur de l'officine. Pas bloqué quand les tâches sont coupées : sans lui, elles ne
        // pourraient plus être rallumées.
        ActiverCommand = new DelegateCommand(async () => await BasculerActivationAsync(true));
        DesactiverCommand = new DelegateCommand(async () =>
        {
            // Asks first, with No as the default answer, before switching tasks off for every
            // post.
            if (MessageBox.Show("Désactiver les tâches de l'officine ?\n\nPlus aucune tâche ne sera créée, la fenêtre et la pastille disparaîtront de tous les postes, "
                + "et aucune alerte Telegram ne partira. Les tâches existantes sont conservées.",
                "Tâches de l'officine", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            await BasculerActivationAsync(false);
        });
        // The schedule view model reports through this banner, reads the modify right at call
        // time, and reloads the recurring list when it changes routines.
        Reglementation = new EcheancierViewModel(
            Signaler,
            () => PeutModifier,
            async () => await ChargerRecurrentesAsync());

        // Each tick reads only events newer than _repereFil.
        _minuteurFil.Tick += async (_, _) => await RafraichirFilAsync();
        // Reacts to task changes only after a successful load; the refresh is queued on the
        // application dispatcher, which owns the bound collections it refills.
        _surModification = _ =>
        {
            if (_charge) Application.Current?.Dispatcher.InvokeAsync(async () => await RafraichirSuiviAsync());
        };
    }

    /// <summary>
    /// An admin sees their own instruction labelled "Votre consigne"; everyone else sees the type
    /// label.
    /// </summary>
    public string TypeLibelleDetail => Detail == null ? null
        : EstAdmin && Detail.Tache.EstConsigneDuTitulaire ? "Votre consigne" : Detail.Tache.TypeLibelle;

    // ── Navigation ────────────────────────

    public DelegateCommand TelegramCommand { get; }

    private int _ongletActif;
    public int OngletActif { get => _ongletActif; set => SetProperty(ref _ongletActif, value); }

    /// <summary>
    /// Tab index selected when navigation asks for the regulatory schedule.
    /// </summary>
    public const int OngletReglementation = 3;

    /// <summary>L'échéancier réglementaire de l'officine, affiché dans son propre onglet.</summary>
    public EcheancierViewModel Reglementation { get; }

    /// <summary>
    /// Having no current user at all is treated as admin.
    /// </summary>
    private bool EstAdmin => _securite.IsAdminSession || _securite.CurrentUserId == null;

    public bool PeutCreer => EstAdmin || _securite.CanExecute("Taches", "Create");
    public bool PeutModifier => EstAdmin || _securite.CanExecute("Taches", "Update");
    public bool SansDroitCreer => !PeutCreer;
    public bool SansDroitModifier => !PeutModifier;

    // ── État ──────────────────────────────

    private string _message;
    /// <summary>
    /// AMessage is raised with the text so the banner appears and disappears with it.
    /// </summary>
    public string Message { get => _message; set { if (SetProperty(ref _message, value)) RaisePropertyChanged(nameof(AMessage)); } }
    /// <summary>Un échec reste à l'écran jusqu'à la fermeture ; une confirmation s'efface seule.</summary>
    private bool _messageEstErreur;
    public bool MessageEstErreur { get => _messageEstErreur; private set => SetProperty(ref _messageEstErreur, value); }
    public bool AMessage => !string.IsNullOrEmpty(Message);

    private CancellationTokenSource _messageCts;

    /// <summary>
    /// Any pending clearing is cancelled first so an older timer cannot erase this message. Errors
    /// get no timer and stay until FermerMessageCommand or the next message.
    /// </summary>
    private void Signaler(string texte, bool erreur)
    {
        _messageCts?.Cancel();
        MessageEstErreur = erreur;
        Message = texte;
        if (erreur) return;
        var jeton = _messageCts = new CancellationTokenSource();
        _ = EffacerApresAsync(jeton);
    }

    private async Task EffacerApresAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(6), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return; // Un message plus récent a pris la place : c'est lui qu'il faut laisser partir à son tour.
        }
        // Checked again after the delay: if an error has replaced the message without the timer
        // being cancelled, it is not erased.
        if (!MessageEstErreur)
            Message = null;
    }

    /// <summary>
    /// Uses the same error wording as the employee's own task screen.
    /// </summary>
    private static string MessageErreur(Exception ex, string prefixe)
        => DalvoNo.Modules.Taches.Poste.MesTachesViewModel.MessageErreur(ex, prefixe);

    // ── Erreurs de validation des champs ──
    // Le message naît du champ fautif ; une nouvelle version de la valeur le retire.

    private string _nvTitreErreur;
    public string NvTitreErreur
    {
        get => _nvTitreErreur;
        // ANvTitreErreur follows the message so the error display shows and hides with it.
        private set { if (SetProperty(ref _nvTitreErreur, value)) RaisePropertyChanged(nameof(ANvTitreErreur)); }
    }
    public bool ANvTitreErreur => NvTitreErreur != null;

    private string _texteActionErreur;

    /// <summary>Le motif demandé par un geste (refuser, rouvrir) : la caissière le
    /// voit sous le champ qu'elle a laissé vide, pas dans un bandeau du haut quelques lignes plus loin.</summary>
    public string TexteActionErreur
    {
        get => _texteActionErreur;
        private set { if (SetProperty(ref _texteActionErreur, value)) RaisePropertyChanged(nameof(ATexteActionErreur)); }
    }
    public bool ATexteActionErreur => TexteActionErreur != null;

    /// <summary>La trace laissée quand un employé déclare une tâche faite : qui, quand, les étapes cochées
    /// et les pièces jointes.</summary>
    public string DeclareeFaiteInfo
    {
        get
        {
            // Only for a task awaiting validation; the last "DeclareeFaite" event in the history
            // is used.
            if (Detail == null || Detail.Tache.Statut != "AValider") return null;
            var evt = Detail.Historique.LastOrDefault(h => h.Type == "DeclareeFaite");
            if (evt == null) return null;
            // Today shows the time only ("à 14:05"); another day adds the date ("le 03/06 à
            // 14:05").
            string quand = evt.Le.Date == DateTime.Today ? $"à {evt.Le:HH:mm}" : $"le {evt.Le:dd/MM} à {evt.Le:HH:mm}";
            // Steps are counted only when the task has some: 2 of 3 checked gives " — 2 étapes
            // cochées sur 3", and 1 gives the singular.
            string etapes = Detail.Etapes.Count == 0 ? ""
                : $" — {Detail.Etapes.Count(x => x.Cochee)} {(Detail.Etapes.Count(x => x.Cochee) > 1 ? "étapes cochées" : "étape cochée")} sur {Detail.Etapes.Count}";
            string preuve = Detail.Pieces.Count == 0 ? ""
                : " — " + CompteRenduTaches.Pluriel(Detail.Pieces.Count, "pièce jointe", null);
            return $"Déclarée faite par {evt.Auteur} {quand}{etapes}{preuve}";
        }
    }
}
