/*
 * Drives the supplier merge dialog: it loads candidates when opened, lets the user tick duplicates
 * and keep one as principal, and closes with the chosen ids rather than merging anything itself.
 * Each candidate reports checkbox changes to OnCandidateSelectionChanged, which keeps
 * SelectedFournisseurs and the principal in step, and RaiseState then refreshes every derived
 * property and the merge command. The full list stays in _allFournisseurs while Fournisseurs holds
 * only the filtered rows, so searching never drops a selection. IsBusy covers the load and blocks
 * both closing and merging.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Clients.Fusion;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using System.Collections.ObjectModel;
using System.Windows;

namespace DalvoNo.Modules.Fournisseurs.Fusion
{
    public class FusionnerFournisseursViewModel : BindableBase, IDialogAware
    {
        private readonly FournisseursRepository _repository;

        public string Title => "Fusionner des fournisseurs";
        public ObservableCollection<FournisseurMergeCandidate> Fournisseurs { get; } = new();
        public ObservableCollection<FournisseurMergeCandidate> SelectedFournisseurs { get; } = new();
        /// <summary>
        /// Unfiltered master list. ApplyFilter rebuilds Fournisseurs from it, so it must be filled
        /// before the first filter runs.
        /// </summary>
        private List<FournisseurMergeCandidate> _allFournisseurs = new();

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
        }

        private FournisseurMergeCandidate? _principal;
        public FournisseurMergeCandidate? Principal
        {
            get => _principal;
            // A principal picked by the user needs the same refresh as a selection change, since
            // counts, warnings and the command all depend on it.
            set { if (SetProperty(ref _principal, value)) { RaisePropertyChanged(nameof(HasPrincipal)); RaiseState(); } }
        }

        public bool HasPrincipal => _principal is not null;
        private const double NameMatchThreshold = 0.6;
        /// <summary>
        /// Counts selected entries other than the principal, or every selected entry when there is
        /// no principal. Example: three ticked including the principal gives 2.
        /// </summary>
        public int CopyCount => SelectedFournisseurs.Count(f => _principal is null || f.Id != _principal.Id);
        public bool CanFusionner => _principal is not null && CopyCount >= 1;

        /// <summary>
        /// Copies dont le nom ne ressemble pas au principal (cf. cas pièges).
        /// La fusion reste permise (un glissement volontaire est possible) — mais on prévient.
        /// </summary>
        public IReadOnlyList<FournisseurMergeCandidate> MismatchedCopies
        {
            get
            {
                if (_principal is null)
                {
                    return Array.Empty<FournisseurMergeCandidate>();
                }
                // A copy is flagged when NameSimilarity.Ratio against the principal's name is
                // below 0.6. A ratio of exactly 0.6 passes, while 0.55 is flagged.
                return SelectedFournisseurs
                    .Where(f => f.Id != _principal.Id)
                    .Where(f => NameSimilarity.Ratio(_principal.Nom, f.Nom) < NameMatchThreshold)
                    .ToList();
            }
        }

        public bool HasMismatchWarning => MismatchedCopies.Count > 0;

        public string MismatchWarning
        {
            get
            {
                // Reads MismatchedCopies once, because each access reruns the similarity query.
                var mismatched = MismatchedCopies;
                if (mismatched.Count == 0)
                {
                    return string.Empty;
                }
                var noms = string.Join(", ", mismatched.Select(f => $"« {f.Nom} »"));
                return $"⚠ {mismatched.Count} fournisseur(s) sélectionné(s) ne ressemblent pas au principal " +
                       $"« {_principal?.Nom} » : {noms}.\n" +
                       "Vérifiez qu'il s'agit bien de doublons du MÊME fournisseur.";
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // The setter is private and only OnDialogOpened toggles it; the refresh lets
            // FusionnerCommand re-evaluate its !IsBusy guard.
            private set { if (SetProperty(ref _isBusy, value)) RaiseState(); }
        }

        public string Summary
        {
            get
            {
                if (_principal is null)
                {
                    return "Cochez les doublons, puis choisissez le fournisseur principal à conserver.";
                }
                // Reached when only the principal is ticked, so nothing is there to absorb yet.
                if (CopyCount == 0)
                {
                    return "Cochez au moins un autre fournisseur à fusionner dans le principal.";
                }
                return $"{CopyCount} fournisseur(s) seront fusionné(s) dans « {_principal.Nom} » " +
                       "puis définitivement supprimé(s). Toutes leurs entrées d'achat, avoirs, paiements " +
                       "et commandes seront rattachés au fournisseur principal. Cette action est irréversible.";
            }
        }

        public DelegateCommand FusionnerCommand { get; }
        public DelegateCommand AnnulerCommand { get; }
        public DelegateCommand ClearCommand { get; }

        public event Action<IDialogResult>? RequestClose;

        public FusionnerFournisseursViewModel(FournisseursRepository repository)
        {
            _repository = repository;

            // Besides these two observed properties, RaiseState calls RaiseCanExecuteChanged
            // explicitly, so ticking a copy without changing the principal still updates the
            // button.
            FusionnerCommand = new DelegateCommand(Fusionner, () => CanFusionner && !IsBusy)
                .ObservesProperty(() => Principal)
                .ObservesProperty(() => IsBusy);

            AnnulerCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
            ClearCommand = new DelegateCommand(ClearSelection);
        }

        private void ApplyFilter()
        {
            // Trimmed and null-safe, so a blank or whitespace-only search shows every candidate.
            var term = (_searchText ?? string.Empty).Trim();
            IEnumerable<FournisseurMergeCandidate> filtered = _allFournisseurs;
            if (term.Length > 0)
            {
                // Case-insensitive substring match on name or phone; a null phone makes the lifted
                // comparison false instead of throwing.
                filtered = _allFournisseurs.Where(f =>
                    f.Nom?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    f.Telephone?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // Selection lives on the candidate objects and in SelectedFournisseurs, so rebuilding
            // this list hides rows but never unticks them.
            Fournisseurs.Clear();
            foreach (var f in filtered)
            {
                Fournisseurs.Add(f);
            }
        }

        private void OnCandidateSelectionChanged(FournisseurMergeCandidate candidate)
        {
            if (candidate.IsSelected)
            {
                if (!SelectedFournisseurs.Contains(candidate))
                {
                    SelectedFournisseurs.Add(candidate);
                }
                // The first ticked entry becomes principal automatically; later ticks leave an
                // existing principal alone.
                _principal ??= candidate;
            }
            else
            {
                SelectedFournisseurs.Remove(candidate);
                if (ReferenceEquals(_principal, candidate))
                {
                    // Unticking the principal promotes the earliest remaining selection, or null
                    // when none is left.
                    _principal = SelectedFournisseurs.FirstOrDefault();
                }
            }
            // _principal was written directly, bypassing the setter, so these notifications are
            // raised by hand.
            RaisePropertyChanged(nameof(Principal));
            RaisePropertyChanged(nameof(HasPrincipal));
            RaiseState();
        }

        private void ClearSelection()
        {
            // Iterates over a copy, because each untick calls back into
            // OnCandidateSelectionChanged, which removes the entry from SelectedFournisseurs.
            foreach (var f in SelectedFournisseurs.ToList())
            {
                f.IsSelected = false;
            }
            SelectedFournisseurs.Clear();
            Principal = null;
            ApplyFilter();
        }

        private void RaiseState()
        {
            // Every property here is computed from SelectedFournisseurs and the principal, so all
            // are re-announced together after any change to either.
            RaisePropertyChanged(nameof(CopyCount));
            RaisePropertyChanged(nameof(CanFusionner));
            RaisePropertyChanged(nameof(Summary));
            RaisePropertyChanged(nameof(MismatchedCopies));
            RaisePropertyChanged(nameof(HasMismatchWarning));
            RaisePropertyChanged(nameof(MismatchWarning));
            FusionnerCommand.RaiseCanExecuteChanged();
        }

        private void Fusionner()
        {
            if (_principal is null)
            {
                return;
            }
            // The principal is excluded by id rather than by reference, and Distinct keeps each
            // copy id once.
            var copyIds = SelectedFournisseurs
                .Where(f => f.Id != _principal.Id)
                .Select(f => f.Id)
                .Distinct()
                .ToList();
            if (copyIds.Count == 0)
            {
                return;
            }

            var parameters = new DialogParameters
            {
                { "principalId", _principal.Id },
                { "principalName", _principal.Nom },
                { "copyIds", copyIds }
            };
            // The caller receives principalId, principalName and copyIds with an OK result and
            // performs the merge itself.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        /// <summary>
        /// Prevents closing while candidates are still loading.
        /// </summary>
        public bool CanCloseDialog() => !IsBusy;

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Declared async void to match the interface's void method; the finally clears IsBusy even
        /// when loading throws.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            try
            {
                IsBusy = true;
                var rows = await _repository.GetMergeCandidatesAsync();
                // Wiring each candidate to OnCandidateSelectionChanged means any IsSelected
                // toggle, from the view or from code, updates the selection state.
                _allFournisseurs = rows.Select(f => new FournisseurMergeCandidate(OnCandidateSelectionChanged)
                {
                    Id = f.Id,
                    Nom = f.Nom,
                    Telephone = f.Telephone,
                    Type = f.Type,
                    Actif = f.Actif,
                    Solde = f.Solde
                }).ToList();

                // Pré-sélection éventuelle : le fournisseur principal arrive avec un doublon déjà
                // repéré.
                if (parameters is not null
                    && parameters.TryGetValue<Guid>("principalId", out var preId)
                    && preId != Guid.Empty)
                {
                    var pre = _allFournisseurs.FirstOrDefault(f => f.Id == preId);
                    // Ticking it runs the selection callback, which makes it principal because
                    // none is set yet.
                    if (pre is not null) pre.IsSelected = true;
                }

                // Runs ApplyFilter on the UI dispatcher, so the bound Fournisseurs collection is
                // filled on the UI thread after the await.
                await Application.Current.Dispatcher.InvokeAsync(ApplyFilter);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
