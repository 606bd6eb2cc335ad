/*
 * Drives a dialog where the operator checks duplicate clients and picks one principal to keep,
 * then hands their ids back to the caller without merging anything itself. On opening, candidates
 * are loaded from the repository and wrapped in MergeCandidate objects whose IsSelected setter
 * calls back into OnCandidateSelectionChanged, which keeps SelectedClients and the principal in
 * step. SearchText only rebuilds the visible Clients list from _allClients, so checked rows stay
 * checked while hidden. Every state change goes through RaiseState, so the derived properties and
 * the merge command refresh together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Clients.Fusion
{
    public class FusionnerClientsViewModel : BindableBase, IDialogAware
    {
        private readonly ClientsRepository _repository;
        /// <summary>
        /// A copy is flagged when its name ratio is strictly below this value, so a ratio of 0.5
        /// warns and a ratio of exactly 0.6 does not.
        /// </summary>
        private const double NameMatchThreshold = 0.6;

        public string Title => "Fusionner des clients";

        public event Action<IDialogResult>? RequestClose;

        public ObservableCollection<MergeCandidate> Clients { get; } = new();
        public ObservableCollection<MergeCandidate> SelectedClients { get; } = new();

        /// <summary>
        /// The full loaded list; Clients is rebuilt from it on each filter, so candidates hidden by
        /// the search keep their IsSelected state and stay in SelectedClients.
        /// </summary>
        private List<MergeCandidate> _allClients = new();

        private string _searchText = string.Empty;

        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
        }

        private MergeCandidate? _principal;

        public MergeCandidate? Principal
        {
            get => _principal;
            set
            {
                if (SetProperty(ref _principal, value))
                {
                    RaisePropertyChanged(nameof(HasPrincipal));
                    RaiseState();
                }
            }
        }

        public bool HasPrincipal => _principal != null;

        /// <summary>
        /// With no principal, every checked client counts; for example, three checked clients
        /// including the principal give 2.
        /// </summary>
        public int CopyCount => SelectedClients.Count(c => _principal == null || c.Id != _principal.Id);

        public bool CanFusionner => _principal != null && CopyCount >= 1;

        /// <summary>Exemplaires sélectionnés dont le nom ne ressemble pas du tout au principal —
        /// possiblement des personnes DIFFÉRENTES qui partagent un numéro de carte CHIFA
        /// (un même NSS/numéro de carte peut couvrir plusieurs ayants droit). Avertissement non bloquant.</summary>
        public IReadOnlyList<MergeCandidate> MismatchedCopies
        {
            get
            {
                if (_principal == null) return Array.Empty<MergeCandidate>();
                // A copy whose name normalizes to empty gets a ratio of 0, so it is always flagged
                // once a principal exists. This getter reruns the comparison on every read, and
                // both warning properties read it again.
                return SelectedClients
                    .Where(c => c.Id != _principal.Id)
                    .Where(c => NameSimilarity.Ratio(_principal.NomComplet, c.NomComplet) < NameMatchThreshold)
                    .ToList();
            }
        }

        public bool HasMismatchWarning => MismatchedCopies.Count > 0;

        public string MismatchWarning
        {
            get
            {
                var mismatched = MismatchedCopies;
                if (mismatched.Count == 0) return string.Empty;
                string noms = string.Join(", ", mismatched.Select(c => $"« {c.NomComplet} »"));
                return $"⚠ {mismatched.Count} client(s) sélectionné(s) ne ressemblent pas au principal " +
                       $"« {_principal?.NomComplet} » : {noms}.\n" +
                       "Vérifiez qu'il s'agit bien de doublons de la MÊME personne — un même numéro de carte " +
                       "CHIFA peut couvrir plusieurs ayants droit distincts.";
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set { if (SetProperty(ref _isBusy, value)) RaiseState(); }
        }

        public string Summary
        {
            get
            {
                if (_principal == null) return "Cochez les doublons, puis choisissez le client principal à conserver.";
                if (CopyCount == 0) return "Cochez au moins un autre client à fusionner dans le principal.";
                return $"{CopyCount} client(s) seront fusionné(s) dans « {_principal.NomComplet} » " +
                       "puis définitivement supprimé(s). Toutes leurs ventes, opérations, factures, " +
                       "commandes, achats et lignes de traitement seront rattachés au client principal. " +
                       "Cette action est irréversible.";
            }
        }

        public DelegateCommand FusionnerCommand { get; }
        public DelegateCommand AnnulerCommand { get; }
        public DelegateCommand ClearCommand { get; }

        public FusionnerClientsViewModel(ClientsRepository repository)
        {
            _repository = repository;

            // ObservesProperty only covers changes made through the Principal and IsBusy setters;
            // selection changes assign the field directly and rely on RaiseState calling
            // RaiseCanExecuteChanged.
            FusionnerCommand = new DelegateCommand(Fusionner, () => CanFusionner && !IsBusy)
                .ObservesProperty(() => Principal)
                .ObservesProperty(() => IsBusy);
            AnnulerCommand = new DelegateCommand(() =>
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
            ClearCommand = new DelegateCommand(ClearSelection);
        }

        private void ApplyFilter()
        {
            string term = (_searchText ?? string.Empty).Trim();
            IEnumerable<MergeCandidate> filtered = _allClients;
            // An empty or blank term shows every candidate. Otherwise a candidate matches on a
            // case-insensitive substring of its name or NSS, and a null NSS never matches.
            if (term.Length > 0)
                filtered = _allClients.Where(c =>
                    (c.NomComplet?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (c.NSS?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0));

            Clients.Clear();
            foreach (var c in filtered) Clients.Add(c);
        }

        private void OnCandidateSelectionChanged(MergeCandidate candidate)
        {
            // Checking a row adds it only once and makes it principal only if none is set.
            // Unchecking the principal promotes the first remaining selected row, or null if none
            // is left. The field is assigned directly, bypassing the setter, so the notifications
            // below are raised by hand.
            if (candidate.IsSelected)
            {
                if (!SelectedClients.Contains(candidate)) SelectedClients.Add(candidate);
                if (_principal == null) _principal = candidate;
            }
            else
            {
                SelectedClients.Remove(candidate);
                if (_principal == candidate) _principal = SelectedClients.FirstOrDefault();
            }

            RaisePropertyChanged(nameof(Principal));
            RaisePropertyChanged(nameof(HasPrincipal));
            RaiseState();
        }

        private void ClearSelection()
        {
            // Each IsSelected = false fires the callback, which removes the row from
            // SelectedClients, so the loop walks a copy; enumerating the live collection would
            // fail when it changes.
            foreach (var c in SelectedClients.ToList()) c.IsSelected = false;
            SelectedClients.Clear();
            Principal = null;
            ApplyFilter();
        }

        private void RaiseState()
        {
            RaisePropertyChanged(nameof(CopyCount));
            RaisePropertyChanged(nameof(CanFusionner));
            RaisePropertyChanged(nameof(Summary));
            // The mismatch properties depend on both the principal and the selection, so they are
            // refreshed on every change.
            RaisePropertyChanged(nameof(MismatchedCopies));
            RaisePropertyChanged(nameof(HasMismatchWarning));
            RaisePropertyChanged(nameof(MismatchWarning));
            FusionnerCommand.RaiseCanExecuteChanged();
        }

        private void Fusionner()
        {
            if (_principal == null) return;

            // Distinct keeps an id from being sent twice, and the principal is excluded even if it
            // is in the selection.
            var copyIds = SelectedClients
                .Where(c => c.Id != _principal.Id)
                .Select(c => c.Id)
                .Distinct()
                .ToList();

            if (copyIds.Count == 0) return;

            // The caller receives the principal id and name plus the copy ids as a List<int> and
            // performs the merge itself.
            var result = new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { "principalId", _principal.Id },
                { "principalName", _principal.NomComplet },
                { "copyIds", copyIds }
            });
            RequestClose?.Invoke(result);
        }

        /// <summary>
        /// Closing is refused while candidates are still loading.
        /// </summary>
        public bool CanCloseDialog() => !IsBusy;
        public void OnDialogClosed() { }
        /// <summary>
        /// IsBusy disables the merge command and blocks closing during the load, and the finally
        /// block clears it even if loading throws.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            try
            {
                IsBusy = true;
                var candidates = await _repository.GetMergeCandidatesAsync();
                _allClients = candidates.Select(c => new MergeCandidate(OnCandidateSelectionChanged)
                {
                    Id = c.Id, Nom = c.Nom, Prenom = c.Prenom, NSS = c.NSS, Solde = c.Solde,
                    DateNaissance = c.DateNaissance
                }).ToList();

                // Si un client est déjà affiché dans la fiche, le pré-sélectionner comme principal
                // pour que l'opérateur n'ait qu'à cocher les doublons.
                if (parameters != null &&
                    parameters.TryGetValue<int>("principalId", out var preId) && preId != 0)
                {
                    // Setting IsSelected fires OnCandidateSelectionChanged, which adds the row to
                    // SelectedClients and makes it principal, because no principal exists yet. An
                    // id of 0 or an id that is not found leaves nothing preselected.
                    var pre = _allClients.FirstOrDefault(c => c.Id == preId);
                    if (pre != null) pre.IsSelected = true;
                }

                // Clients is bound to the view, so it is filled on the UI dispatcher.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(ApplyFilter);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
