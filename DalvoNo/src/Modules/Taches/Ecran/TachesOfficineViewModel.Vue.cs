using Prism.Commands;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Employes.Roles;
using System.Collections.ObjectModel;
using System.Windows;

namespace DalvoNo.Modules.Taches.Ecran;

public partial class TachesOfficineViewModel
{
    /// <summary>
    /// True when the tasks run but the engine is switched off: closing still happens, creating does
    /// not.
    /// </summary>
    public bool AnalyseCoupee => TachesActives && !MoteurActif;

    /// <summary>Laissée visible pendant la désactivation : après l'arrêt des postes, l'heure est la
    /// seule preuve qui reste — « je n'ai rien eu aujourd'hui » contre « c'est vendredi ».</summary>
    public string DesactiveesDepuis
    {
        get => _desactiveesDepuis;
        private set => SetProperty(ref _desactiveesDepuis, value);
    }

    public string TelegramEtat => !string.IsNullOrWhiteSpace(ParametresCache.Current?.TelegramChatIdPharmacien)
        ? "Telegram : connecté" : "Telegram : non configuré — Paramètres ▸ Notifications";

    public bool TelegramConfigure => !string.IsNullOrWhiteSpace(ParametresCache.Current?.TelegramChatIdPharmacien);

    // ── Quitter les Réglages NON ENREGISTRÉS : la question est posée à la porte des Réglages ──

    private bool _reglagesModifies;
    public bool ReglagesModifies { get => _reglagesModifies; private set => SetProperty(ref _reglagesModifies, value); }
    private bool _chargementReglages;

    private void MarquerReglagesModifies()
    {
        // Values written by ChargerReglagesAsync do not count as a change by the user.
        if (!_chargementReglages) ReglagesModifies = true;
    }

    public async Task QuitterReglagesAsync()
    {
        // Nothing unsaved: leaving the settings asks no question.
        if (!ReglagesModifies) return;
        if (MessageBox.Show("Enregistrer vos réglages ?\n\nOui : les changements de l'agent et du routage sont enregistrés.\nNon : ils sont abandonnés.",
                "Tâches de l'officine", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
            await EnregistrerReglagesAsync();
        else
        {
            // On remet les valeurs enregistrées dans l'écran : sinon le mémo « modifié » suivrait à l'enregistrement suivant.
            try { await ChargerReglagesAsync(); } catch { }
            ReglagesModifies = false;
        }
    }
    private bool _occupe;
    public bool Occupe { get => _occupe; set => SetProperty(ref _occupe, value); }

    public DelegateCommand FermerMessageCommand { get; }

    private OptionTache<int> _periode;
    public List<OptionTache<int>> Periodes { get; }
    public OptionTache<int> Periode
    {
        get => _periode;
        // The change reloads from the database only after the first load; before that ChargerAsync
        // will read it.
        set { if (SetProperty(ref _periode, value) && _charge) RafraichirSuiviAsync(); }
    }

    private OptionTache<string> _filtre;
    public List<OptionTache<string>> Filtres { get; }
    public OptionTache<string> Filtre
    {
        get => _filtre;
        // Filtering works on the list already loaded, so no database read is needed.
        set { if (SetProperty(ref _filtre, value)) Filtrer(); }
    }

    // ── Colonne gauche : l'équipe ─────────

    public ObservableCollection<IndicateursEmploye> Employes { get; } = [];

    private bool _rechargeEmployes;
    private IndicateursEmploye _employeSelectionne;
    public IndicateursEmploye EmployeSelectionne
    {
        get => _employeSelectionne;
        set
        {
            // Recharger la liste la remet à vide pendant un instant : ce trou ne doit pas compter pour un choix de l'utilisateur.
            if (_rechargeEmployes) { _employeSelectionne = value; return; }
            if (!SetProperty(ref _employeSelectionne, value)) return;
            RaisePropertyChanged(nameof(TitreListe));
            RaisePropertyChanged(nameof(AEmployeSelectionne));
            Filtrer();
        }
    }

    public string TitreListe => EmployeSelectionne == null ? "Toutes les tâches" : "Tâches — " + EmployeSelectionne.Nom;
    public bool AEmployeSelectionne => EmployeSelectionne != null;

    // ── Colonne centre : les tâches ───────

    public ObservableCollection<TacheLigne> TachesAffichees { get; } = [];

    private TacheLigne _tacheSelectionnee;
    public TacheLigne TacheSelectionnee
    {
        get => _tacheSelectionnee;
        set
        {
            if (!SetProperty(ref _tacheSelectionnee, value)) return;
            RaisePropertyChanged(nameof(ADetail));
            // Started without awaiting; ChargerDetailAsync drops its result if the selection has
            // moved on meanwhile.
            ChargerDetailAsync();
        }
    }
    public bool ADetail => TacheSelectionnee != null && Detail != null;

    private TacheDetail _detail;
    public TacheDetail Detail
    {
        get => _detail;
        set
        {
            if (!SetProperty(ref _detail, value)) return;
            RaisePropertyChanged(nameof(ADetail));
            RaisePropertyChanged(nameof(DeclareeFaiteInfo));
            RaisePropertyChanged(nameof(TypeLibelleDetail));
            // Calculé ici, quand le détail arrive, et pas au rendu : le DataTemplate d'une timeline est
            // réutilisé d'une tâche à l'autre.
            if (value != null)
                foreach (var h in value.Historique) h.VousEtesLeTitulaire = EstAdmin;
            // Reminders are grouped for display; a null detail gives an empty history rather than
            // null.
            HistoriqueAffiche = value == null ? [] : EvenementLigne.RegrouperRelances(value.Historique);
            // Not awaited; each photo checks the detail is still current before setting its image.
            _ = ChargerPiecesAsync(value);
            RaisePropertyChanged(nameof(EstOuverte));
            RaisePropertyChanged(nameof(EstAValider));
            RaisePropertyChanged(nameof(EstBloquee));
            RaisePropertyChanged(nameof(EstRouvrable));
            RaisePropertyChanged(nameof(PeutOuvrirObjet));
            RaisePropertyChanged(nameof(ConsigneDetail));
            RaisePropertyChanged(nameof(AEtapes));
            RaisePropertyChanged(nameof(EtapesVidePhrase));
            RaisePropertyChanged(nameof(OuvrirObjetLibelle));
            // The warning is recomputed for the new task with the current choice of recipient.
            _ = VerifierDroitConfierAsync();
        }
    }

    private List<EvenementLigne> _historiqueAffiche = [];
    public List<EvenementLigne> HistoriqueAffiche { get => _historiqueAffiche; private set => SetProperty(ref _historiqueAffiche, value); }
    public bool AEtapes => Detail?.Etapes.Count > 0;

    /// <summary>Sans étapes, la fermeture automatique ou la déclaration de fin dit ce qui a été fait.</summary>
    public string EtapesVidePhrase => Detail != null && !AEtapes
        ? Detail.Tache.FermetureAutoInfo ?? "Aucune étape : l'avancement se lit sur la déclaration de fin."
        : null;
    public string OuvrirObjetLibelle => "↗ " + (Detail?.Tache.OuvrirLibelle ?? "Ouvrir");
    public bool EstOuverte => Detail != null && DalvoNo.Models.StatutsTache.EstOuvert(Detail.Tache.Statut);
    public bool EstAValider => Detail?.Tache.Statut == "AValider";
    public bool EstBloquee => Detail?.Tache.Statut == "Bloquee";
    /// <summary>
    /// A task closed by the database itself cannot be reopened from here.
    /// </summary>
    public bool EstRouvrable => Detail?.Tache.Statut == "Faite" && !(Detail?.Tache.FermeeParLaBase ?? false);
    public bool PeutOuvrirObjet => Detail != null && NavigationTaches.PeutOuvrir(Detail.Tache.ObjetType, Detail.Tache.ObjetId);
    public string ConsigneDetail => Detail?.Tache.ConsigneAffichee;

    private string _texteAction = "";
    public string TexteAction
    {
        get => _texteAction;
        // Typing again removes the motive error under the field.
        set { if (SetProperty(ref _texteAction, value)) TexteActionErreur = null; }
    }

    private OptionTache<string> _destReaffectation;

    /// <summary>Qui tient la tâche en ce moment : l'employé qui l'a prise, sinon son destinataire.</summary>
    public static string DetenteurActuel(TacheLigne t)
        => t.EmployeSetId is int emp ? DestinataireTache.Employe(emp).ToString() : t.Destinataire;

    /// <summary>Le détenteur actuel DANS la liste — pour l'y sélectionner en ouvrant le détail.</summary>
    public static OptionTache<string> OptionDetenteur(IEnumerable<OptionTache<string>> options, TacheLigne t)
    {
        string detenteur = DetenteurActuel(t);
        return options.FirstOrDefault(o => string.Equals(o.Valeur, detenteur, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Le bouton n'annonce que ce qu'il fera : un transfert, pas un rangement du guichet.</summary>
    public static bool ChoixChange(TacheLigne t, string choix)
        => t != null && !string.IsNullOrEmpty(choix)
           && !string.Equals(choix, DetenteurActuel(t), StringComparison.OrdinalIgnoreCase);

    public OptionTache<string> DestinataireReaffectation
    {
        get => _destReaffectation;
        set
        {
            if (SetProperty(ref _destReaffectation, value))
                _ = VerifierDroitConfierAsync();
        }
    }

    /// <summary>Confier une tâche d'écran à un employé sans le droit d'ouvrir cet écran reste permis,
    /// mais l'avertissement s'affiche.</summary>
    private string _avertissementConfier;
    public string AvertissementConfier
    {
        get => _avertissementConfier;
        private set { if (SetProperty(ref _avertissementConfier, value)) RaisePropertyChanged(nameof(AAvertissementConfier)); }
    }
    public bool AAvertissementConfier => AvertissementConfier != null;

    // Dernier destinataire vérifié : chaque changement de sélection refait le calcul, mais seules les réponses
    // encore CELLES de la liste affichée ont le droit d'atterrir — changer deux fois d'employé vite, l'ancien
    // à retardement effaçait l'avertissement du nouveau.
    private int _jetonDroitConfier;

    private async Task VerifierDroitConfierAsync()
    {
        // Each call takes a new ticket; only the answer whose ticket is still the latest may set
        // the warning.
        int jeton = ++_jetonDroitConfier;
        // The old warning is cleared at once so it never stays beside a new choice.
        AvertissementConfier = null;
        var tache = Detail?.Tache;
        if (tache == null || DestinataireReaffectation?.Valeur is not { } valeur) return;
        var cible = DestinataireTache.Lire(valeur);
        // Seul un employé nommé est vérifié, et seulement pour une tâche liée à un écran protégé.
        var type = TypesTaches.Trouver(tache.Type);
        if (cible.Genre != GenreDestinataire.Employe || string.IsNullOrEmpty(type.Ressource)) return;
        // The employee already holds the task, so no warning applies.
        if (tache.EmployeSetId == cible.Id) return;  // déjà entre ses mains : rien n'atterrit chez lui
        try
        {
            HashSet<string> droits;
            await using (var db = new AppDbContext())
                droits = await EquipeTaches.DroitsLisiblesAsync(db, cible.Id);
            if (jeton != _jetonDroitConfier) return;  // un autre destinataire a été choisi entre-temps
            // An unknown id leaves the name null, which the text turns into "Cet employé".
            _nomsEmployes.TryGetValue(cible.Id, out string nom);
            AvertissementConfier = TexteDroitManquant(nom, type, droits);
        }
        catch { /* vérification cosmétique : jamais bloquante */ }
    }

    /// <summary>Le texte de l'avertissement, ou null quand le droit est présent.</summary>
    public static string TexteDroitManquant(string nom, TypeTache type, IReadOnlySet<string> droits)
    {
        // Rights are compared as "ressource:action" in lower case; unknown rights or a type with
        // no protected screen give no warning.
        if (droits is null || string.IsNullOrEmpty(type.Ressource) || droits.Contains((type.Ressource + ":" + type.Action).ToLowerInvariant()))
            return null;
        // Only the first word of the name is shown.
        string prenom = string.IsNullOrWhiteSpace(nom) ? "Cet employé" : nom.Trim().Split(' ')[0];
        string d = LibelleDroit(type.Ressource, type.Action);
        return $"⚠ {prenom} n'a pas le droit « {d} » : la tâche lui sera confiée, mais l'écran où elle se règle risque de lui être fermé.";
    }

    /// <summary>Le nom de l'écran connu en pharmacie, à défaut celui de la ressource, suivi de l'action.</summary>
    public static string LibelleDroit(string ressource, string action)
        => (EcransDesDroits.TryGetValue(ressource, out string nom) ? nom : ResourceLabels.Get(ressource))
           + " ▸ " + ResourceLabels.Action(ressource, action);

    public static readonly IReadOnlyDictionary<string, string> EcransDesDroits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Instances"] = "Instances",
        ["JournalCaisses"] = "Journal des caisses",
        ["FournisseurFinancials"] = "Finances Fournisseurs",
        ["RejetsChifa"] = "Rejets CHIFA",
        ["PrincipleProduits"] = "Produits",
        ["LotsProchePeremption"] = "Lots proche péremption",
    };

    private DateTime? _reprogDate;
    public DateTime? ReprogDate { get => _reprogDate; set => SetProperty(ref _reprogDate, value); }
    private string _reprogHeure = "";
    public string ReprogHeure { get => _reprogHeure; set => SetProperty(ref _reprogHeure, value); }
    private DateTime? _reechDate;
    public DateTime? ReechDate { get => _reechDate; set => SetProperty(ref _reechDate, value); }
    private string _reechHeure = "";
    public string ReechHeure { get => _reechHeure; set => SetProperty(ref _reechHeure, value); }

    private async Task ChargerPiecesAsync(TacheDetail d)
    {
        // Cleared first so a null or newly chosen detail never shows the previous task's pieces.
        PiecesAffichees.Clear();
        if (d == null) return;
        foreach (var p in d.Pieces)
        {
            if (Detail != d) return;
            var apercu = new PieceApercu(p);
            PiecesAffichees.Add(apercu);
            if (apercu.EstPhoto)
                try
                {
                    var contenu = await _lectures.PieceAsync(p.Id);
                    // The image is only set while the same detail is displayed; a late photo for
                    // another task is dropped.
                    if (contenu is { } c && Detail == d)
                        apercu.Image = DalvoNo.Modules.Taches.Poste.TacheCarteViewModel.Decoder(c.Contenu, 240);
                }
                catch { /* une photo illisible ne doit pas bloquer le reste du détail */ }
        }
    }

    public ObservableCollection<EvenementLigne> Fil { get; } = [];
    public ObservableCollection<PieceApercu> PiecesAffichees { get; } = [];

    // ── Commandes ─────────────────────────

    public DelegateCommand RafraichirCommand { get; }
    public DelegateCommand ToutesCommand { get; }
    public DelegateCommand RelancerCommand { get; }
    public DelegateCommand CommenterCommand { get; }
    public DelegateCommand ValiderCommand { get; }
    public DelegateCommand RefuserCommand { get; }
    public DelegateCommand DebloquerCommand { get; }
    public DelegateCommand RouvrirCommand { get; }
    public DelegateCommand AnnulerCommand { get; }
    public DelegateCommand ReaffecterCommand { get; }
    public DelegateCommand ReprogrammerCommand { get; }
    public DelegateCommand OuvrirObjetCommand { get; }
    public DelegateCommand<PieceApercu> OuvrirPieceCommand { get; }
}
