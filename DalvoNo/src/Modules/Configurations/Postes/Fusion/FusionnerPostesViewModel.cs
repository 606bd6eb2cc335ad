using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Configurations.Postes.Fusion;

/// <summary>
/// ViewModel de la fenêtre de fusion de postes : choisir un principal, cocher des copies, fusionner.
/// </summary>
public class FusionnerPostesViewModel : BindableBase, IDialogAware
{
    private readonly PostesRepository _repository;
    private PosteMergeCandidate? _principal;
    private bool _isBusy;

    public string Title => "Fusionner des postes";

    /// <summary>Tous les postes, cochés ou non.</summary>
    public ObservableCollection<PosteMergeCandidate> PostesListe { get; } = [];

    /// <summary>Doublons à fusionner — peuplé quand l'utilisateur coche un poste.</summary>
    public ObservableCollection<PosteMergeCandidate> SelectedPostes { get; } = [];

    /// <summary>
    /// Poste désigné comme principal. Les doublons y sont fusionnés. Obligatoire.
    /// </summary>
    public PosteMergeCandidate? Principal
    {
        get => _principal;
        set
        {
            // SetProperty returns false when the same candidate is set again, so the dependent
            // flags and the command are only refreshed on a real change.
            if (SetProperty(ref _principal, value))
            {
                RaisePropertyChanged(nameof(HasPrincipal));
                RaiseState();
            }
        }
    }

    /// <summary>
    /// Read from the field rather than the property so it matches the other guards, which all test
    /// _principal directly.
    /// </summary>
    public bool HasPrincipal => _principal != null;

    /// <summary>Les postes à fusionner : tous les cochés sauf celui choisi comme principal.</summary>
    private List<PosteMergeCandidate> Doublons =>
        SelectedPostes.Where(p => _principal == null || p.Id != _principal.Id).ToList();

    /// <summary>Nombre de postes qui seront fusionnés (rattachés, puis supprimés).</summary>
    public int CopyCount => Doublons.Count;

    /// <summary>
    /// Fusion permise : il faut un principal et au moins un doublon. MAIS le poste du pc_CE ne se
    /// fusionne JAMAIS en doublon (il est l'identité du PC), et aucune session ne doit être ouverte.
    /// </summary>
    public bool CanFusionner => _principal != null
                                && CopyCount >= 1
                                && !HasPosteCourantBloquant
                                && !HasSessionOuverte
                                && !HasCaisseConflit
                                && !HasRattachesSansCaisse;

    /// <summary>
    /// Le poste du pc_CE figure parmi les doublons : blocage dur. La machine s'identifie par son
    /// poste ; le supprimer la déconnecte de son propre référentiel.
    /// </summary>
    public bool HasPosteCourantBloquant => Doublons.Any(p => p.EstCePc);

    /// <summary>
    /// Empty string when there is no block, so the view can hide the warning on empty text rather
    /// than on a separate flag.
    /// </summary>
    public string PosteCourantWarning => !HasPosteCourantBloquant
        ? string.Empty
        : "⛔ Le poste de CE PC figure parmi les doublons. C'est lui qui identifie la machine : " +
          "il ne peut être que le poste principal. Choisissez-le comme principal, et fusionnez les autres dedans.";

    /// <summary>
    /// Des sessions de caisse sont encore ouvertes : blocage dur, on ne fusionne pas sur une
    /// session non close (la session changerait de tiroir).
    /// </summary>
    public bool HasSessionOuverte => Doublons.Any(p => p.SessionOuverte);

    public string SessionOuverteWarning
    {
        get
        {
            // Doublons excludes the principal, so an open session on the kept station never blocks
            // the merge; only open sessions on stations that will be deleted do.
            var ouvertes = Doublons.Where(p => p.SessionOuverte).ToList();
            return ouvertes.Count == 0
                ? string.Empty
                : $"⛔ Session de caisse encore ouverte sur {Noms(ouvertes)}.\n" +
                  "Clôturez-la avant de fusionner : une session en cours changerait de tiroir en pleine journée.";
        }
    }

    /// <summary>
    /// Le principal encaisse déjà sur la caisse d'un doublon, qu'on s'apprête à supprimer.
    /// Garder ce lien travaillerait sur une caisse qui n'existe plus.
    /// </summary>
    public bool HasCaisseConflit => _principal?.PosteCaisseId is int cible
                                    && Doublons.Any(p => p.Id == cible);

    public string CaisseConflitWarning
    {
        get
        {
            if (!HasCaisseConflit) return string.Empty;

            // Safe to use First here: HasCaisseConflit has just confirmed that a duplicate with
            // that id exists.
            var caisse = Doublons.First(p => p.Id == _principal!.PosteCaisseId).NomAffiche;
            return $"⛔ « {_principal!.NomAffiche} » encaisse sur la caisse de « {caisse} », " +
                   "qui figure parmi les doublons.\n" +
                   "Gardez comme principal le poste qui PORTE la caisse, ou retirez d'abord le " +
                   "rattachement.";
        }
    }

    /// <summary>Postes rattachés aux doublons — ceux-là suivront le principal.</summary>
    private List<PosteMergeCandidate> RattachesARepointer
    {
        get
        {
            var ids = Doublons.Select(p => p.Id).ToHashSet();
            // With no duplicates there is nothing to re-point, so the scan over all stations is
            // skipped.
            if (ids.Count == 0) return [];

            // Sur TOUS les postes : un poste rattaché à un doublon peut lui-même être retiré du
            // choix de principal (et donc absent de Doublons).
            return _tous.Where(p => p.PosteCaisseId is int c && ids.Contains(c) && !ids.Contains(p.Id))
                        .ToList();
        }
    }

    /// <summary>
    /// Des postes rattachés pointent sur la caisse d'un doublon, mais le principal n'en porte
    /// pas : ils se retrouveraient orphelins.
    /// </summary>
    public bool HasRattachesSansCaisse => RattachesARepointer.Count > 0
                                          && _principal != null
                                          && !_principal.IsCaisse;

    public string RattachesWarning => !HasRattachesSansCaisse
        ? string.Empty
        : $"⛔ {Noms(RattachesARepointer)} encaisse(nt) sur la caisse d'un doublon, " +
          $"et « {_principal!.NomAffiche} » ne porte pas de caisse physique.\n" +
          "Cochez « Contient une caisse physique » sur le poste principal, ou détachez ces postes d'abord.";

    /// <summary>
    /// Postes cochés dont le numéro de série diffère du principal : on les signale sans bloquer
    /// (un disque remplacé ou une réinstallation justifient un numéro différent).
    /// </summary>
    public IReadOnlyList<PosteMergeCandidate> SeriesDifferentes => _principal == null
        ? Array.Empty<PosteMergeCandidate>()
        : Doublons
            .Where(p => !string.Equals((p.NumeroSerie ?? string.Empty).Trim(),
                                       (_principal.NumeroSerie ?? string.Empty).Trim(),
                                       StringComparison.OrdinalIgnoreCase))
            .ToList();

    public bool HasSerieWarning => SeriesDifferentes.Count > 0;

    public string SerieWarning => !HasSerieWarning
        ? string.Empty
        : $"⚠ {SeriesDifferentes.Count} poste(s) portent un numéro de série DIFFÉRENT de " +
          $"« {_principal?.NomAffiche} » : {Noms(SeriesDifferentes)}.\n" +
          "C'est normal si le disque a été remplacé ou la machine réinstallée. Vérifiez qu'il ne " +
          "s'agit pas de deux postes réellement distincts.";

    /// <summary>Vrai pendant le chargement des postes — garde l'interface inerte.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                RaiseState();
        }
    }

    public string Summary
    {
        get
        {
            if (_principal == null)
                return "Cochez les doublons, puis choisissez le poste principal à conserver.";

            if (CopyCount == 0)
                return "Cochez au moins un autre poste à fusionner dans le principal.";

            // Le détail : les sessions passent TOUTES au principal.
            var sessions = Doublons.Sum(p => p.Sessions);
            return $"{CopyCount} poste(s) seront fusionné(s) dans « {_principal.NomAffiche} » " +
                   $"puis définitivement supprimé(s). {sessions} session(s) de caisse — et tout " +
                   $"ce qu'elles portent, ventes comprises — passeront au poste principal, qui " +
                   $"garde son propre fond de caisse. Cette action est irréversible.";
        }
    }

    public DelegateCommand FusionnerCommand { get; }
    public DelegateCommand AnnulerCommand { get; }

    /// <summary>Décoche tout : plus de doublons, plus de principal.</summary>
    public DelegateCommand ClearCommand { get; }

    public event Action<IDialogResult>? RequestClose;

    private List<PosteMergeCandidate> _tous = [];

    public FusionnerPostesViewModel(PostesRepository repository)
    {
        _repository = repository;

        // The command observes only Principal and IsBusy; ticking a box changes the duplicates
        // without touching either, so RaiseState must call RaiseCanExecuteChanged explicitly.
        FusionnerCommand = new DelegateCommand(Fusionner, () => CanFusionner && !IsBusy)
            .ObservesProperty(() => Principal)
            .ObservesProperty(() => IsBusy);
        // Cancel always closes, even while loading, because CanCloseDialog is consulted by Prism
        // only for its own close path.
        AnnulerCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
        ClearCommand = new DelegateCommand(ClearSelection);
    }

    private static string Noms(IEnumerable<PosteMergeCandidate> postes)
        => string.Join(", ", postes.Select(p => $"« {p.NomAffiche} »"));

    private void Remplir()
    {
        PostesListe.Clear();
        foreach (var poste in _tous)
            PostesListe.Add(poste);
    }

    /// <summary>
    /// Tient <see cref="SelectedPostes"/> synchronisé avec les cases cochées, et
    /// garde <see cref="Principal"/> valide : il ne quitte jamais le groupe fusionné.
    /// </summary>
    private void OnCandidateSelectionChanged(PosteMergeCandidate candidate)
    {
        // This handler is fired from the IsSelected setter only when the value actually changes,
        // so the Contains check guards against a candidate already added by another path.
        if (candidate.IsSelected)
        {
            if (!SelectedPostes.Contains(candidate))
                SelectedPostes.Add(candidate);

            // Le pc_CE est l'identité de la machine : il ne peut PAS finir en doublon, donc il
            // DEVIENT le principal dès qu'on le coche. L'utilisateur n'a pas à chercher « pourquoi
            // Valider est grisé » — il voit le principal basculer tout seul.
            if (_principal == null || (candidate.EstCePc && !_principal.EstCePc))
                _principal = candidate;
        }
        else
        {
            // Writing the field directly bypasses the Principal setter, which is why the change
            // notifications are raised by hand at the end of this method.
            SelectedPostes.Remove(candidate);

            // Le principal décoché repasse au premier poste encore coché — le groupe ne tombe
            // jamais à vide tout seul.
            if (ReferenceEquals(_principal, candidate))
                _principal = SelectedPostes.FirstOrDefault();
        }

        // Raised unconditionally because _principal was assigned through the field, where
        // SetProperty would otherwise have sent the notification.
        RaisePropertyChanged(nameof(Principal));
        RaisePropertyChanged(nameof(HasPrincipal));
        RaiseState();
    }

    private void ClearSelection()
    {
        // ToList takes a copy: each unticking removes the candidate from SelectedPostes through
        // the callback, which would otherwise change the collection while it is being enumerated.
        foreach (var p in SelectedPostes.ToList())
            p.IsSelected = false;   // déroule OnCandidateSelectionChanged → SelectedPostes, Principal
        // Clear and Principal = null repeat what the callbacks already did; they keep the state
        // empty even if a candidate had no callback to run.
        SelectedPostes.Clear();
        Principal = null;

        // Refills the list from _tous with the same candidate instances, now all unticked.
        Remplir();
    }

    private void RaiseState()
    {
        RaisePropertyChanged(nameof(CopyCount));
        RaisePropertyChanged(nameof(CanFusionner));
        RaisePropertyChanged(nameof(Summary));
        RaisePropertyChanged(nameof(HasPosteCourantBloquant));
        RaisePropertyChanged(nameof(PosteCourantWarning));
        RaisePropertyChanged(nameof(HasSessionOuverte));
        RaisePropertyChanged(nameof(SessionOuverteWarning));
        RaisePropertyChanged(nameof(HasCaisseConflit));
        RaisePropertyChanged(nameof(CaisseConflitWarning));
        RaisePropertyChanged(nameof(HasRattachesSansCaisse));
        RaisePropertyChanged(nameof(RattachesWarning));
        RaisePropertyChanged(nameof(HasSerieWarning));
        RaisePropertyChanged(nameof(SerieWarning));
        FusionnerCommand.RaiseCanExecuteChanged();
    }

    private void Fusionner()
    {
        // Repeats the CanExecute guards because Execute can also be called directly.
        if (_principal == null)
            return;

        // Distinct keeps a station ticked twice from being sent twice in copyIds.
        var ids = Doublons.Select(p => p.Id).Distinct().ToList();
        if (ids.Count == 0)
            return;

        // The caller reads these keys by name; principalId, principalName and copyIds must stay in
        // step with whatever handles the OK result.
        var parameters = new DialogParameters
        {
            { "principalId", _principal.Id },
            { "principalName", _principal.NomAffiche },
            { "copyIds", ids }
        };

        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
    }

    public bool CanCloseDialog()
    {
        // Blocks closing while candidates are loading, so the load never fills a dialog that has
        // already gone.
        return !IsBusy;
    }

    public void OnDialogClosed()
    {
    }

    /// <summary>
    /// async void because IDialogAware fixes the signature; an exception thrown by the repository
    /// is caught here and shown to the user.
    /// </summary>
    public async void OnDialogOpened(IDialogParameters parameters)
    {
        try
        {
            IsBusy = true;

            var rows = await _repository.GetMergeCandidatesAsync();

            // Read once before the projection; with no current station, no candidate is marked
            // EstCePc and the "this PC" block never fires.
            var cePc = PosteContext.Poste?.Id;
            _tous = [.. rows.Select(p => new PosteMergeCandidate(OnCandidateSelectionChanged)
            {
                Id = p.Id,
                NomPC = p.NomPC,
                NomCaisse = p.NomCaisse,
                NumeroSerie = p.NumeroSerie,
                IsCaisse = p.IsCaisse,
                PosteCaisseId = p.PosteCaisseId,
                Sessions = p.Sessions,
                SessionOuverte = p.SessionOuverte,
                Rattaches = p.Rattaches,
                EstCePc = cePc.HasValue && cePc.Value == p.Id
            })];

            // PostesListe is bound to the view, so it is filled on the UI thread after the await.
            await System.Windows.Application.Current.Dispatcher
                .InvokeAsync(Remplir);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Impossible de charger les postes : {ex.Message}", Title,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Cleared even if loading fails, so the dialog can still be closed.
            IsBusy = false;
        }
    }
}

/// <summary>
/// Poste affiché dans la fenêtre de fusion. Chaque ligne prévient le ViewModel quand elle est
/// cochée ou décochée.
/// </summary>
public class PosteMergeCandidate : BindableBase
{
    private readonly Action<PosteMergeCandidate> _onSelectionChanged;
    private bool _isSelected;

    public PosteMergeCandidate(Action<PosteMergeCandidate> onSelectionChanged)
    {
        _onSelectionChanged = onSelectionChanged;
    }

    public int Id { get; set; }
    public string? NomPC { get; set; }
    public string? NomCaisse { get; set; }
    public string? NumeroSerie { get; set; }
    public bool IsCaisse { get; set; }
    public int? PosteCaisseId { get; set; }

    /// <summary>Sessions de caisse liées — elles migrent toutes vers le principal.</summary>
    public int Sessions { get; set; }

    /// <summary>Au moins une session n'est pas clôturée : bloque la fusion.</summary>
    public bool SessionOuverte { get; set; }

    /// <summary>Postes rattachés à sa caisse — suivent la caisse s'il est le principal.</summary>
    public int Rattaches { get; set; }

    /// <summary>Le poste de CE PC : identifie la machine, et ne peut PAS être un doublon.</summary>
    public bool EstCePc { get; set; }

    /// <summary>Libellé principal affiché : le nom du PC, sinon celui de la caisse.</summary>
    public string NomAffiche => !string.IsNullOrWhiteSpace(NomPC) ? NomPC! :
                                !string.IsNullOrWhiteSpace(NomCaisse) ? NomCaisse! :
                                $"Poste {Id}";

    /// <summary>Colonne « Porte une caisse » — nom de la caisse, ou rien pour un PC simple.</summary>
    public string CaisseLabel => IsCaisse ? NomCaisse ?? "Caisse" : string.Empty;

    /// <summary>État affiché : pc_CE, session encore ouverte, postes rattachés.</summary>
    public string EtatLabel
    {
        get
        {
            var tags = new List<string>();

            // Tags appear in this order, for example "CE PC · session ouverte · 2 rattaché(s)",
            // joined with a middle dot.
            if (EstCePc) tags.Add("CE PC");
            if (SessionOuverte) tags.Add("session ouverte");
            if (Rattaches > 0) tags.Add($"{Rattaches} rattaché(s)");
            // Both "N rattaché(s)" and "rattaché" can appear together: the first counts stations
            // attached to this one, the second means this one is attached to another till.
            if (PosteCaisseId.HasValue) tags.Add("rattaché");

            return string.Join(" · ", tags);
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The callback only runs on a real change, so setting the same value again never
            // re-enters OnCandidateSelectionChanged.
            if (SetProperty(ref _isSelected, value))
                _onSelectionChanged?.Invoke(this);
        }
    }
}
