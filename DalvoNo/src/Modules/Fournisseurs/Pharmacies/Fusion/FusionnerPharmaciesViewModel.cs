/*
 * Drives the merge dialog for partner pharmacies. It loads candidates when opened, lets the user
 * tick duplicates and keep one as principal, and closes with the chosen ids for the caller to
 * merge. Checkbox changes flow from each candidate to OnCandidateSelectionChanged, which keeps
 * SelectedPharmacies and the principal aligned, and RaiseState refreshes every derived property
 * and the command. Unlike the supplier dialog, it also checks portal links: a name mismatch only
 * warns, but selected pharmacies tied to different portal accounts block the merge. _toutes holds
 * the full list and Pharmacies only the filtered rows.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Clients.Fusion;
using DalvoNo.Modules.Fournisseurs.Prestataires.Pharmacies;
using System.Collections.ObjectModel;
using System.Windows;

namespace DalvoNo.Modules.Fournisseurs.Pharmacies.Fusion
{
    public class FusionnerPharmaciesViewModel : BindableBase, IDialogAware
    {
        private readonly PharmaciesPartenairesRepository _repository;

        public string Title => "Fusionner des pharmacies partenaires";
        public ObservableCollection<PharmacieMergeCandidate> Pharmacies { get; } = new();
        public ObservableCollection<PharmacieMergeCandidate> SelectedPharmacies { get; } = new();

        /// <summary>
        /// Unfiltered master list; ApplyFilter copies matching entries from it into Pharmacies.
        /// </summary>
        private List<PharmacieMergeCandidate> _toutes = new();

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) ApplyFilter(); }
        }

        private PharmacieMergeCandidate? _principal;
        public PharmacieMergeCandidate? Principal
        {
            get => _principal;
            // Changing the principal alters copy counts and warnings, so the setter refreshes the
            // whole derived state.
            set { if (SetProperty(ref _principal, value)) { RaisePropertyChanged(nameof(HasPrincipal)); RaiseState(); } }
        }

        public bool HasPrincipal => _principal is not null;

        private const double NameMatchThreshold = 0.6;

        /// <summary>
        /// With no principal every selected entry counts. Example: four ticked including the
        /// principal gives 3.
        /// </summary>
        public int CopyCount => SelectedPharmacies.Count(p => _principal is null || p.Id != _principal.Id);

        /// <summary>
        /// A portal link conflict refuses the merge outright, whereas a name mismatch only adds a
        /// warning.
        /// </summary>
        public bool CanFusionner => _principal is not null && CopyCount >= 1 && !HasLienConflit;

        /// <summary>
        /// Copies dont le nom ne ressemble pas à la pharmacie principale (cf. cas pièges).
        /// La fusion reste permise (un glissement volontaire est possible) — mais on prévient.
        /// </summary>
        public IReadOnlyList<PharmacieMergeCandidate> MismatchedCopies
        {
            get
            {
                if (_principal is null)
                {
                    return Array.Empty<PharmacieMergeCandidate>();
                }
                // A copy is flagged when NameSimilarity.Ratio with the principal's name is below
                // 0.6; exactly 0.6 is not flagged.
                return SelectedPharmacies
                    .Where(p => p.Id != _principal.Id)
                    .Where(p => NameSimilarity.Ratio(_principal.Nom, p.Nom) < NameMatchThreshold)
                    .ToList();
            }
        }

        public bool HasMismatchWarning => MismatchedCopies.Count > 0;

        public string MismatchWarning
        {
            get
            {
                // Takes MismatchedCopies once, since every access recomputes the list.
                var mismatched = MismatchedCopies;
                if (mismatched.Count == 0)
                {
                    return string.Empty;
                }
                var noms = string.Join(", ", mismatched.Select(p => $"« {p.Nom} »"));
                return $"⚠ {mismatched.Count} pharmacie(s) sélectionnée(s) ne ressemblent pas à la " +
                       $"principale « {_principal?.Nom} » : {noms}.\n" +
                       "Vérifiez qu'il s'agit bien de doublons de la MÊME pharmacie.";
            }
        }

        /// <summary>
        /// Jeu complet des pharmacies (copies + principal) dont le lien portail est distinct.
        /// Si deux pharmacies sont liées CHACUNE a une officine differente, la fusion est
        /// interdite : la pharmacie absorbée changerait d'officine, et le mélange des
        /// échanges en ligne de deux comptes portail différents serait irréversible.
        /// </summary>
        private List<PharmacieMergeCandidate> LiensDistincts =>
            SelectedPharmacies.Where(p => p.PortalPharmacieId.HasValue)
                .GroupBy(p => p.PortalPharmacieId!.Value)
                .Select(g => g.First()).ToList();

        /// <summary>
        /// LiensDistincts keeps one selected pharmacy per distinct PortalPharmacieId and ignores
        /// unlinked ones. Example: A and B both on link X with C unlinked gives one entry and no
        /// conflict; A on X and B on Y gives two, so the merge is refused. The principal is
        /// included in this check.
        /// </summary>
        public bool HasLienConflit => LiensDistincts.Count > 1;

        public string LienConflitWarning
        {
            get
            {
                if (!HasLienConflit)
                {
                    return string.Empty;
                }
                // Names one representative per distinct link, namely the first selected pharmacy
                // carrying it.
                var noms = string.Join(", ", LiensDistincts.Select(p => $"« {p.Nom} »"));
                return $"⛔ Ces pharmacies sont liées à DES OFFICINES DIFFÉRENTES du portail : {noms}.\n" +
                       "Ce ne sont donc pas des doublons, et la fusion mélangerait les échanges en ligne " +
                       "de deux comptes. Déliez d'abord celle qui ne doit pas garder son lien (panneau " +
                       "« Partenaires en ligne »).";
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // Only OnDialogOpened sets this, and the refresh lets the command re-check its !IsBusy
            // guard.
            private set { if (SetProperty(ref _isBusy, value)) RaiseState(); }
        }

        public string Summary
        {
            get
            {
                if (_principal is null)
                {
                    return "Cochez les doublons, puis choisissez la pharmacie principale à conserver.";
                }
                if (CopyCount == 0)
                {
                    // Only the principal is ticked, so there is nothing to absorb.
                    return "Cochez au moins une autre pharmacie à fusionner dans la principale.";
                }
                return $"{CopyCount} pharmacie(s) seront fusionnée(s) dans « {_principal.Nom} » " +
                       "puis définitivement supprimée(s). Tous leurs échanges reçus et envoyés — y compris " +
                       "les anciens — seront rattachés à la principale, qui absorbe aussi leur solde " +
                       "d'ouverture. Cette action est irréversible.";
            }
        }

        public DelegateCommand FusionnerCommand { get; }
        public DelegateCommand AnnulerCommand { get; }
        public DelegateCommand ClearCommand { get; }

        public event Action<IDialogResult>? RequestClose;

        public FusionnerPharmaciesViewModel(PharmaciesPartenairesRepository repository)
        {
            _repository = repository;

            // HasLienConflit is not an observed property; RaiseState's explicit
            // RaiseCanExecuteChanged is what re-enables or disables the button after selection
            // changes.
            FusionnerCommand = new DelegateCommand(Fusionner, () => CanFusionner && !IsBusy)
                .ObservesProperty(() => Principal)
                .ObservesProperty(() => IsBusy);

            AnnulerCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
            ClearCommand = new DelegateCommand(ClearSelection);
        }

        private void ApplyFilter()
        {
            // Trimmed and null-safe, so an empty or whitespace-only search lists all pharmacies.
            var terme = (_searchText ?? string.Empty).Trim();
            IEnumerable<PharmacieMergeCandidate> filtered = _toutes;
            if (terme.Length > 0)
            {
                // Case-insensitive substring search on name or phone; a null phone yields a false
                // comparison.
                filtered = _toutes.Where(p =>
                    p.Nom?.IndexOf(terme, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    p.Telephone?.IndexOf(terme, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // Rebuilding this list never touches IsSelected or SelectedPharmacies, so hidden rows
            // keep their selection.
            Pharmacies.Clear();
            foreach (var p in filtered)
            {
                Pharmacies.Add(p);
            }
        }

        private void OnCandidateSelectionChanged(PharmacieMergeCandidate candidate)
        {
            if (candidate.IsSelected)
            {
                if (!SelectedPharmacies.Contains(candidate))
                {
                    SelectedPharmacies.Add(candidate);
                }
                // The first ticked pharmacy becomes principal; an existing principal is kept.
                _principal ??= candidate;
            }
            else
            {
                SelectedPharmacies.Remove(candidate);
                if (ReferenceEquals(_principal, candidate))
                {
                    // Removing the principal promotes the earliest remaining selection, or leaves
                    // none.
                    _principal = SelectedPharmacies.FirstOrDefault();
                }
            }
            // _principal was assigned without the setter, so change notifications are raised
            // explicitly.
            RaisePropertyChanged(nameof(Principal));
            RaisePropertyChanged(nameof(HasPrincipal));
            RaiseState();
        }

        private void ClearSelection()
        {
            // Iterates over a snapshot, because each untick triggers the callback that removes the
            // entry from SelectedPharmacies.
            foreach (var p in SelectedPharmacies.ToList())
            {
                p.IsSelected = false;
            }
            SelectedPharmacies.Clear();
            Principal = null;
            ApplyFilter();
        }

        private void RaiseState()
        {
            // All of these depend on SelectedPharmacies or the principal, so they are re-announced
            // together, including the two link-conflict properties.
            RaisePropertyChanged(nameof(CopyCount));
            RaisePropertyChanged(nameof(CanFusionner));
            RaisePropertyChanged(nameof(Summary));
            RaisePropertyChanged(nameof(MismatchedCopies));
            RaisePropertyChanged(nameof(HasMismatchWarning));
            RaisePropertyChanged(nameof(MismatchWarning));
            RaisePropertyChanged(nameof(HasLienConflit));
            RaisePropertyChanged(nameof(LienConflitWarning));
            FusionnerCommand.RaiseCanExecuteChanged();
        }

        private void Fusionner()
        {
            if (_principal is null)
            {
                return;
            }
            // Copies are chosen by id inequality with the principal, and Distinct keeps each id
            // once.
            var copyIds = SelectedPharmacies
                .Where(p => p.Id != _principal.Id)
                .Select(p => p.Id)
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
            // The OK result hands principalId, principalName and copyIds to the caller, which
            // performs the actual merge.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        /// <summary>
        /// Loading in progress keeps the dialog open.
        /// </summary>
        public bool CanCloseDialog() => !IsBusy;

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Async void matches the void interface member; the finally resets IsBusy even if loading
        /// throws.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            try
            {
                IsBusy = true;
                var rows = await _repository.GetMergeCandidatesAsync();
                // Each candidate is wired to OnCandidateSelectionChanged and carries its portal
                // link for the conflict check.
                _toutes = rows.Select(p => new PharmacieMergeCandidate(OnCandidateSelectionChanged)
                {
                    Id = p.Id,
                    Nom = p.Nom,
                    Telephone = p.Telephone,
                    Actif = p.Actif,
                    SoldeGlobal = p.SoldeGlobal,
                    PortalPharmacieId = p.PortalPharmacieId
                }).ToList();

                // Pré-sélection éventuelle : la pharmacie principale arrive avec un doublon déjà
                // repéré.
                if (parameters is not null
                    && parameters.TryGetValue<int>("principalId", out var preId)
                    && preId != 0)
                {
                    // Ids are ints here, so 0 is read as no pre-selection.
                    var pre = _toutes.FirstOrDefault(p => p.Id == preId);
                    // Ticking it runs the selection callback, which makes it principal since none
                    // exists yet.
                    if (pre is not null) pre.IsSelected = true;
                }

                // Fills the bound Pharmacies collection on the UI dispatcher once loading and
                // pre-selection are done.
                await Application.Current.Dispatcher.InvokeAsync(ApplyFilter);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
