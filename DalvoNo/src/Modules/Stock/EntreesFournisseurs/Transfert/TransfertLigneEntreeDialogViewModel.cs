/*
 * Runs the transfer dialog. From one line id it loads the source entry and its lines, then lists
 * candidate destination entries, restricted to the source supplier unless widened and filtered by
 * a debounced search. Every change of checked lines or destination recomputes the impact, which
 * drives the step indicators and whether confirmation is allowed. Confirming writes the move
 * through the repository and closes with the moved ids and a summary sentence. Counters discard
 * answers from superseded loads and searches.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.Exceptions;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert
{
    /// <summary>
    /// Dialogue du transfert d'une ou de plusieurs lignes vers une autre entrée.
    ///
    /// Trois étapes sur une seule page : les lignes à cocher, puis l'entrée de
    /// destination, puis l'impact, relu avant confirmation.
    /// </summary>
    public class TransfertLigneEntreeDialogViewModel : BindableBase, IDialogAware
    {
        public string Title => "Transférer des lignes";

        // Le dialogue ne doit jamais fermer pendant l'écriture.
        public bool CanCloseDialog() => !IsBusy;

        public event Action<IDialogResult>? RequestClose;

        /// <summary>
        /// Read in OnDialogOpened; TransfertLigneEntree puts the clicked line id under this key.
        /// </summary>
        public const string ParamLigneId = "ligneId";

        /// <summary>Ids des lignes transférées, renvoyés au chargeur d'origine.</summary>
        public const string ParamLignes = "lignes";

        /// <summary>Phrase d'après transfert, affichée une fois le transfert fait.</summary>
        public const string ParamResume = "resume";

        /// <summary>
        /// Plafond des destinations candidates : seules les plus récentes sont affichées.
        /// </summary>
        private const int MaximumCandidates = 100;

        /// <summary>
        /// Each keystroke restarts this wait, and only a search left untouched for this long
        /// triggers a reload.
        /// </summary>
        private static readonly TimeSpan AccalmieRecherche = TimeSpan.FromMilliseconds(250);

        private readonly EntreeFournisseurRepository _repository;

        // Une réponse plus ancienne peut arriver après une plus récente : seule la
        // dernière lancée a le droit de peupler la liste.
        private int _jetonChargement;
        /// <summary>
        /// Same rule for searches: a debounce fires only if no newer keystroke bumped the counter.
        /// </summary>
        private int _jetonRecherche;

        private EntreeSourceDto? _origine;
        private EntreeCibleDto? _selectedEntree;
        private ImpactTransfert? _impact;
        private string? _recherche;
        /// <summary>
        /// The list starts restricted to the source entry's supplier.
        /// </summary>
        private bool _memeFournisseur = true;
        /// <summary>
        /// True at start so the empty-state text stays hidden until the first load ends.
        /// </summary>
        private bool _isLoading = true;
        private bool _isBusy;
        private bool _resultatsTronques;
        private string? _erreur;

        public TransfertLigneEntreeDialogViewModel(EntreeFournisseurRepository repository)
        {
            _repository = repository;

            // Needs a destination, at least one checked line, no write in progress and an impact
            // that is not blocking.
            ConfirmCommand = new DelegateCommand(async () => await ConfirmerAsync(),
                () => SelectedEntree != null && NbCochees > 0 && !IsBusy && Impact?.Bloque != true);

            CancelCommand = new DelegateCommand(
                () => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)),
                () => !IsBusy);

            // Switching to all suppliers reloads the list through the MemeFournisseur setter.
            ElargirCommand = new DelegateCommand(() => MemeFournisseur = false);
        }

        /// <summary>Lignes de la facture source, à cocher celles à transférer.</summary>
        public ObservableCollection<LigneATransfererDto> Lignes { get; } = [];

        /// <summary>
        /// Entrées pouvant recevoir les lignes.
        /// </summary>
        public ObservableCollection<EntreeCibleDto> Entrees { get; } = [];

        public EntreeSourceDto? Origine
        {
            get => _origine;
            private set => SetProperty(ref _origine, value);
        }

        public EntreeCibleDto? SelectedEntree
        {
            get => _selectedEntree;
            set
            {
                if (!SetProperty(ref _selectedEntree, value))
                    return;

                // An error from a previous attempt no longer applies once the destination changes.
                Erreur = null;
                RecalculerImpact();
            }
        }

        public ImpactTransfert? Impact
        {
            get => _impact;
            private set
            {
                if (SetProperty(ref _impact, value))
                    RaisePropertyChanged(nameof(ShowImpactPlaceholder));
            }
        }

        /// <summary>
        /// Shown while no impact can be computed yet.
        /// </summary>
        public bool ShowImpactPlaceholder => Impact is null;

        // Frise de la boîte : la pastille passe au vert dès que l'étape est faite.
        public bool EtapeLignesFaite => NbCochees > 0;
        public bool EtapeDestinationFaite => EtapeLignesFaite && SelectedEntree != null;
        /// <summary>
        /// Ready only when an impact exists and is not blocking; a null impact is not ready.
        /// </summary>
        public bool EtapePrete => Impact is { Bloque: false };

        /// <summary>
        /// Texte recherché ; la liste se recharge après une courte pause de saisie.
        /// </summary>
        public string? Recherche
        {
            get => _recherche;
            set
            {
                if (SetProperty(ref _recherche, value))
                    _ = RechercherApresAccalmieAsync();
            }
        }

        public bool MemeFournisseur
        {
            get => _memeFournisseur;
            set
            {
                if (!SetProperty(ref _memeFournisseur, value))
                    return;

                RaisePropertyChanged(nameof(TousLesFournisseurs));
                RaisePropertyChanged(nameof(TexteVide));
                RaisePropertyChanged(nameof(PeutElargir));
                // Scope changes reload at once, without the search delay.
                _ = LoadAsync();
            }
        }

        public bool TousLesFournisseurs
        {
            get => !MemeFournisseur;
            set => MemeFournisseur = !value;
        }

        /// <summary>Case « tout cocher » : cochée, décochée ou mixte.</summary>
        public bool? ToutCocher
        {
            // Example: with 5 lines and 2 checked the box is mixed (null); with no lines it reads
            // unchecked.
            get
            {
                if (NbCochees == 0)
                    return false;
                if (NbCochees == Lignes.Count)
                    return true;
                return null;   // mixte
            }
            set
            {
                // A null value unchecks every line, and each line's change goes through
                // LigneChangee and SelectionChangee.
                var etat = value == true;
                foreach (var ligne in Lignes)
                    ligne.IsSelected = etat;
            }
        }

        public int NbCochees => Lignes.Count(l => l.IsSelected);

        /// <summary>
        /// For example "2 sur 5": checked lines out of all source lines.
        /// </summary>
        public string ResumeSelection => $"{NbCochees} sur {Lignes.Count}";

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (SetProperty(ref _isLoading, value))
                    RaisePropertyChanged(nameof(ShowEmptyState));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (!SetProperty(ref _isBusy, value))
                    return;

                // The button label and both commands depend on IsBusy.
                RaisePropertyChanged(nameof(LibelleConfirmation));
                ConfirmCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>Les résultats dépassent <see cref="MaximumCandidates"/>.</summary>
        public bool ResultatsTronques
        {
            get => _resultatsTronques;
            private set => SetProperty(ref _resultatsTronques, value);
        }

        public string? Erreur
        {
            get => _erreur;
            private set
            {
                if (SetProperty(ref _erreur, value))
                    RaisePropertyChanged(nameof(ShowErreur));
            }
        }

        public bool ShowErreur => !string.IsNullOrEmpty(Erreur);

        public bool ShowEmptyState => !IsLoading && Entrees.Count == 0;

        /// <summary>
        /// Élargir n'est proposé que si la liste est restreinte au fournisseur de la ligne.
        /// </summary>
        public bool PeutElargir => MemeFournisseur;

        public string LimiteResultats =>
            $"Seules les {MaximumCandidates} entrées les plus récentes sont affichées : précisez la recherche pour en retrouver une plus ancienne.";

        /// <summary>
        /// Example: 3 checked lines give "⇄ Transférer 3 lignes ici".
        /// </summary>
        public string LibelleConfirmation => IsBusy
            ? "Transfert en cours…"
            : NbCochees switch
            {
                0 => "⇄ Transférer ici",
                1 => "⇄ Transférer 1 ligne ici",
                var n => $"⇄ Transférer {n} lignes ici",
            };

        public string TexteVide => MemeFournisseur
            ? "Aucune autre entrée ouverte ne correspond chez ce fournisseur."
            : "Aucune entrée ouverte ne correspond à cette recherche.";

        public DelegateCommand ConfirmCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand ElargirCommand { get; }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // A missing parameter leaves ligneId at 0.
            parameters.TryGetValue(ParamLigneId, out int ligneId);
            // Not awaited; failures of the source load are reported through Erreur.
            InitialiserAsync(ligneId);
        }

        public void OnDialogClosed()
        {
            // Detaches the handlers attached to each line during initialisation.
            foreach (var ligne in Lignes)
                ligne.PropertyChanged -= LigneChangee;
        }

        private async Task InitialiserAsync(int ligneId)
        {
            try
            {
                // A database failure stops loading and shows a translated message.
                Origine = await _repository.GetEntreeSourceAsync(ligneId);
            }
            catch (Exception ex)
            {
                IsLoading = false;
                Erreur = DbExceptionTranslator.Translate(ex).UserMessage;
                return;
            }

            // Null means the line no longer exists, so no candidates are loaded.
            if (Origine is null)
            {
                IsLoading = false;
                Erreur = "Cette ligne n'existe plus : elle a été supprimée depuis un autre poste.";
                return;
            }

            foreach (var ligne in Origine.Lignes)
            {
                ligne.PropertyChanged += LigneChangee;
                Lignes.Add(ligne);
            }

            // Brings counters, impact and steps in line with lines that arrive already checked.
            SelectionChangee();
            await LoadAsync();
        }

        private void LigneChangee(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LigneATransfererDto.IsSelected))
                SelectionChangee();
        }

        private void SelectionChangee()
        {
            RaisePropertyChanged(nameof(NbCochees));
            RaisePropertyChanged(nameof(ToutCocher));
            RaisePropertyChanged(nameof(ResumeSelection));
            RaisePropertyChanged(nameof(LibelleConfirmation));

            Erreur = null;
            RecalculerImpact();
        }

        private void RecalculerImpact()
        {
            var selection = Lignes.Where(l => l.IsSelected).ToList();

            // No impact exists until a destination and at least one checked line are chosen.
            Impact = SelectedEntree != null && Origine != null && selection.Count > 0
                ? ImpactTransfertEntree.Calculer(Origine, selection, SelectedEntree)
                : null;

            RaisePropertyChanged(nameof(EtapeLignesFaite));
            RaisePropertyChanged(nameof(EtapeDestinationFaite));
            RaisePropertyChanged(nameof(EtapePrete));
            ConfirmCommand.RaiseCanExecuteChanged();
        }

        /// <summary>Pas de recherche à chaque frappe : on attend la pause.</summary>
        private async Task RechercherApresAccalmieAsync()
        {
            // Example: typing "a" then "b" within the wait gives counter values 1 and 2. The first
            // call wakes, sees 2 and skips, so only one reload runs.
            var jeton = ++_jetonRecherche;
            await Task.Delay(AccalmieRecherche);
            if (jeton == _jetonRecherche)
                await LoadAsync();
        }

        private async Task LoadAsync()
        {
            if (Origine is null) return;

            var jeton = ++_jetonChargement;
            IsLoading = true;

            try
            {
                // A null supplier id widens the search to all suppliers, and the cap limits how
                // many entries come back.
                var entrees = await _repository.GetEntreesCiblesAsync(
                    Origine.EntreeId,
                    Recherche,
                    MemeFournisseur ? Origine.FournisseurId : null,
                    MaximumCandidates);

                // A newer load started meanwhile and owns the list and the loading flag, so this
                // answer is dropped.
                if (jeton != _jetonChargement)
                    return;

                // The list gets new objects, so the selection is kept by id. The old pick is
                // reselected if it is still present and cleared otherwise, and the setter
                // recomputes the impact.
                var precedente = SelectedEntree?.Id;

                Entrees.Clear();
                foreach (var entree in entrees.Retenues)
                {
                    // D'un coup d'œil, sans ouvrir les deux entrées pour vérifier.
                    entree.EstAutreFournisseur = entree.FournisseurId != Origine.FournisseurId;
                    Entrees.Add(entree);
                }

                ResultatsTronques = entrees.Tronque;

                // La sélection précédente est conservée si elle figure encore dans la liste.
                SelectedEntree = precedente.HasValue
                    ? Entrees.FirstOrDefault(e => e.Id == precedente.Value)
                    : null;

                IsLoading = false;
                // The entry count changed too, and ShowEmptyState also depends on it.
                RaisePropertyChanged(nameof(ShowEmptyState));
            }
            catch (Exception ex)
            {
                // An error from a superseded load is ignored as well.
                if (jeton != _jetonChargement)
                    return;

                IsLoading = false;
                Erreur = DbExceptionTranslator.Translate(ex).UserMessage;
            }
        }

        private async Task ConfirmerAsync()
        {
            var selection = Lignes.Where(l => l.IsSelected).ToList();
            if (SelectedEntree is null || selection.Count == 0)
                return;

            // Kept for the summary sentence written after the await.
            var destination = SelectedEntree;
            var ids = selection.Select(l => l.LigneId).ToList();

            IsBusy = true;
            Erreur = null;

            try
            {
                await _repository.TransfererLignesVersEntreeAsync(ids, destination.Id);
            }
            catch (TransfertLigneEntreeRefuseException ex)
            {
                Erreur = ex.Message;
                return;
            }
            catch (Exception ex)
            {
                Erreur = DbExceptionTranslator.Translate(ex).UserMessage;
                return;
            }
            finally
            {
                // Runs on every path, so the dialog can close and the commands re-enable even
                // after a failure.
                IsBusy = false;
            }

            // Example: three moved lines give "3 lignes transférées vers" followed by the
            // destination label.
            var resume = selection.Count == 1
                ? $"« {selection[0].Produit} » transféré vers {destination.Designation}."
                : $"{selection.Count} lignes transférées vers {destination.Designation}.";

            // ids is a List<int>, the type TransfertLigneEntree reads back under ParamLignes.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { ParamLignes, ids },
                { ParamResume, resume },
            }));
        }
    }

    /// <summary>
    /// Refus métier du transfert : son message est affiché dans le dialogue.
    /// </summary>
    public sealed class TransfertLigneEntreeRefuseException : Exception
    {
        /// <summary>
        /// ConfirmerAsync shows its message unchanged in Erreur.
        /// </summary>
        public TransfertLigneEntreeRefuseException(string message)
            : base(message)
        {
        }
    }
}
