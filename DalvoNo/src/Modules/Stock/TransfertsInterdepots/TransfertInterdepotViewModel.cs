/*
 * Runs the inter-depot transfer screen. A lot picked in the search view model becomes the pending
 * entry, and AjouterLigne checks it and adds it to Lignes or merges it into an existing line.
 * Validation checks the depots and lines, creates the transfer if it is new, and has the
 * repository write the lines and stock movements. The screen then turns read-only and reloads the
 * lines from the database. Cancelling a validated transfer needs the gate's approval and a
 * confirmation, then the stock is reversed and the transfer reloaded. Totals follow both
 * collection changes and per-line changes.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.UI.Input;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Core.MessageBoxViews;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Models;
using DalvoNo.Core.Utils;
using DalvoNo.Modules.Stock.LigneEntrees;
using System.Windows.Input;
using DalvoNo.Modules.Employes.Services;

namespace DalvoNo.Modules.Stock.TransfertsInterdepots
{
    public class TransfertInterdepotViewModel : BindableBase, INavigationAware
    {
        private readonly TransfertInterdepotRepository _repository;
        private readonly Repository<DepotSet> _depotRepository;
        private readonly IDialogService _dialogService;
        private readonly ICriticalActionGate _gate;
        /// <summary>
        /// Set while ValiderAsync awaits the repository, so a second click during the save returns
        /// at once instead of saving twice.
        /// </summary>
        private bool _isValidating;

        public LigneEntreeMultiLevelSearchViewModel MultiLevelSearchViewModel { get; }

        private TransfertInterdepotSet? _transfert;
        /// <summary>
        /// Each non-null transfer points the lot search at its source depot and gets a handler for
        /// later source changes. That handler clears the entered lines, because their lots belong
        /// to the previous depot.
        /// </summary>
        public TransfertInterdepotSet? Transfert
        {
            get => _transfert;
            set
            {
                if (SetProperty(ref _transfert, value) && value != null)
                {
                    MultiLevelSearchViewModel.DepotSetId = value.DepotSourceId;

                    value.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName != nameof(TransfertInterdepotSet.DepotSourceId)) return;

                        MultiLevelSearchViewModel.DepotSetId = value.DepotSourceId;

                        // The warning, clearing and entry reset happen only when lines exist;
                        // changing the source on an empty list just retargets the search.
                        if (Lignes.Any())
                        {
                            _dialogService.ShowWarning("Le dépôt source a été modifié. Les lignes précédemment ajoutées ont été supprimées car elles appartiennent à l'ancien dépôt.");
                            Lignes.Clear();
                            LigneStockDto = null;
                            QteTransfert = 0;
                        }
                    };
                }
            }
        }

        public ObservableCollection<DepotSet> Depots { get; } = [];

        private ObservableCollection<LigneTransfertDto> _lignes = [];
        /// <summary>
        /// Replacing the collection refreshes the totals and hooks the new collection. Per-line
        /// change hooks are added only for items that are inserted later through CollectionChanged.
        /// </summary>
        public ObservableCollection<LigneTransfertDto> Lignes
        {
            get => _lignes;
            set
            {
                if (SetProperty(ref _lignes, value))
                {
                    NotifyTotals();
                    if (value is not null)
                        value.CollectionChanged += OnLignesCollectionChanged;
                }
            }
        }
        /// <summary>
        /// Totals are computed on every read and fall back to 0 for an empty or null collection.
        /// </summary>
        public decimal TotalQte => _lignes?.Sum(l => l.Qte) ?? 0m;
        public decimal TotalValeur => _lignes?.Sum(l => l.Valeur) ?? 0m;
        public int TotalLignes => _lignes?.Count ?? 0;

        private void NotifyTotals()
        {
            RaisePropertyChanged(nameof(TotalQte));
            RaisePropertyChanged(nameof(TotalValeur));
            RaisePropertyChanged(nameof(TotalLignes));
        }

        /// <summary>
        /// New lines get a handler, so editing a line's quantity also refreshes the totals. A Clear
        /// or Reset has no NewItems but still triggers the refresh.
        /// </summary>
        private void OnLignesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems is not null)
                foreach (LigneTransfertDto ligne in e.NewItems)
                    ligne.PropertyChanged += (_, _) => NotifyTotals();

            NotifyTotals();
        }

        private LigneTransfertDto? _selectedLigne;
        public LigneTransfertDto? SelectedLigne
        {
            get => _selectedLigne;
            set => SetProperty(ref _selectedLigne, value);
        }

        // ── Saisie temporaire ──────────────────────
        private LigneStockDto? _ligneStockDto;
        public LigneStockDto? LigneStockDto
        {
            get => _ligneStockDto;
            set { SetProperty(ref _ligneStockDto, value); }
        }

        private decimal _qteTransfert;
        public decimal QteTransfert
        {
            get => _qteTransfert;
            set { SetProperty(ref _qteTransfert, value); }
        }

        // Vue en lecture seule si le transfert est déjà validé
        private bool _isReadOnly;
        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetProperty(ref _isReadOnly, value);
        }

        public ICommand AjouterLigneCommand { get; }
        public ICommand SupprimerLigneCommand { get; }
        public ICommand ValiderCommand { get; }
        public ICommand AnnulerTransfertCommand { get; }

        public TransfertInterdepotViewModel(TransfertInterdepotRepository repository,
                                             Repository<DepotSet> depotRepository,
                                             LigneEntreeMultiLevelSearchViewModel multiLevelSearchViewModel,
                                             IDialogService dialogService,
                                             ICriticalActionGate criticalActionGate)
        {
            _repository = repository;
            _depotRepository = depotRepository;
            _dialogService = dialogService;
            _gate = criticalActionGate;
            MultiLevelSearchViewModel = multiLevelSearchViewModel;

            foreach (var item in _depotRepository.GetAll())
                Depots.Add(item);

            // The field initializer does not go through the Lignes setter, so the first collection
            // has to be hooked here.
            _lignes.CollectionChanged += OnLignesCollectionChanged;

            // Lorsqu'un lot est sélectionné dans la recherche, il devient le lot en cours de saisie
            MultiLevelSearchViewModel.TL2SelectedItemEvent += (s, e) => OnLigneEntreeSelected(e.SelectedItem);

            AjouterLigneCommand = new AppCommand(AjouterLigne)
            {
                Caption = "Ajouter",
                ToolTip = "Ajoute le lot sélectionné avec la quantité saisie à la liste du transfert",
            };

            SupprimerLigneCommand = new AppCommand(SupprimerLigne)
            {
                Caption = "Supprimer",
                ToolTip = "Retire la ligne sélectionnée de la liste du transfert",
            };

            ValiderCommand = new AppCommand(async () => await ValiderAsync())
            {
                Caption = "Valider transfert",
                Resource = "TransfertInterdepotJournal",
                Action = "Valider",
                ToolTip = "Enregistre le transfert et déplace le stock du dépôt source vers le dépôt destination",
            };

            AnnulerTransfertCommand = new AppCommand(async () => await AnnulerTransfertAsync())
            {
                Caption = "Annuler transfert",
                Resource = "TransfertInterdepotJournal",
                Action = "Annuler",
                ToolTip = "Annule le transfert validé et rétablit le stock dans le dépôt source",
            };
        }

        /// <summary>
        /// A lot with stock becomes the pending entry with a default quantity of 1. A lot with 12
        /// units gives 1; a lot with 0 units gives 0, which AjouterLigne refuses.
        /// </summary>
        private void OnLigneEntreeSelected(LigneStockDto? dto)
        {
            LigneStockDto = dto;
            QteTransfert = dto != null && dto.Qte > decimal.Zero ? 1m : 0m;
        }

        /// <summary>
        /// Checks are done in this order: presence and a positive quantity, whole number, expiry,
        /// then available stock. Any failure leaves the pending entry untouched so it can be
        /// corrected.
        /// </summary>
        private void AjouterLigne()
        {
            if (LigneStockDto == null || QteTransfert <= decimal.Zero) return;

            // Les transferts interdépôts refusent les quantités fractionnaires
            if (QteTransfert != Math.Floor(QteTransfert))
            {
                // For example 2.5 is refused because Math.Floor gives 2; 3.0 passes.
                _dialogService.ShowWarning("La quantité doit être un nombre entier. Les fractions ne peuvent pas être transférées.");
                return;
            }


            // Only the date part is compared, so a lot that expires today can still be
            // transferred.
            if (LigneStockDto.Expiration.HasValue && LigneStockDto.Expiration.Value.Date < DateTime.Today)
            {
                _dialogService.ShowWarning($"Le produit « {LigneStockDto.NomCommercial} » (lot {LigneStockDto.Lot}) est expiré depuis le {LigneStockDto.Expiration.Value:dd/MM/yyyy}. Transfert refusé.");
                return;
            }

            // Si le même lot est déjà dans la liste, on cumulera la quantité
            // au lieu de créer une entry dupliquée (qui produirait 2 lignes
            // transfert + 2 paires de stock_transaction en DB).
            var existing = Lignes.FirstOrDefault(l => l.LigneEntreeSetId == LigneStockDto.Id);
            // Merging one lot into one line keeps a single transfer line per lot. For example,
            // with 3 already entered out of 10 available, adding 8 makes 11, which is refused,
            // while adding 7 makes 10, which is accepted.
            if (existing != null)
            {
                var nouvelleQte = existing.Qte + QteTransfert;
                if (nouvelleQte > existing.QteDisponible)
                {
                    _dialogService.ShowWarning($"Quantité totale ({nouvelleQte}) dépasserait le stock disponible ({existing.QteDisponible}) pour ce lot.");
                    return;
                }
                existing.Qte = nouvelleQte;
            }
            else
            {
                // A new line is checked against the stock of the selected lot, and that amount is
                // kept as QteDisponible for later merges.
                if (QteTransfert > LigneStockDto.Qte)
                {
                    _dialogService.ShowWarning($"Quantité demandée ({QteTransfert}) dépasse le stock disponible ({LigneStockDto.Qte}).");
                    return;
                }
                Lignes.Add(new LigneTransfertDto
                {
                    LigneEntreeSetId = LigneStockDto.Id,
                    NomCommercial = LigneStockDto.NomCommercial,
                    Lot = LigneStockDto.Lot,
                    Expiration = LigneStockDto.Expiration,
                    QteDisponible = LigneStockDto.Qte,
                    Qte = QteTransfert,
                    PrixVente = LigneStockDto.PrixVente
                });
            }

            // Clearing the pending entry makes the next search selection start fresh.
            LigneStockDto = null;
            QteTransfert = 0;
        }

        /// <summary>
        /// Removing a line raises CollectionChanged, which refreshes the totals.
        /// </summary>
        private void SupprimerLigne()
        {
            if (SelectedLigne != null)
                Lignes.Remove(SelectedLigne);
        }

        /// <summary>
        /// Does nothing while the screen is read-only or a save is running. The checks below run
        /// before any database write.
        /// </summary>
        private async Task ValiderAsync()
        {
            if (Transfert == null || IsReadOnly || _isValidating) return;

            // A depot Id of 0 means no depot has been chosen.
            if (Transfert.DepotSourceId == 0 || Transfert.DepotDestinationId == 0)
            {
                _dialogService.ShowWarning("Veuillez sélectionner le dépôt source et le dépôt destination.");
                return;
            }

            if (Transfert.DepotSourceId == Transfert.DepotDestinationId)
            {
                _dialogService.ShowWarning("Le dépôt source et le dépôt destination doivent être différents.");
                return;
            }

            if (!Lignes.Any())
            {
                _dialogService.ShowWarning("Ajoutez au moins une ligne avant de valider.");
                return;
            }

            // Line quantities can change after they are added, so they are checked again here.
            if (Lignes.Any(l => l.Qte <= 0))
            {
                _dialogService.ShowWarning("Toutes les lignes doivent avoir une quantité supérieure à zéro.");
                return;
            }

            _isValidating = true;
            try
            {
                // 1. Créer ou récupérer le transfert
                if (Transfert.Id == 0)
                {
                    // A new transfer is inserted first so that its lines can refer to its Id. A
                    // null result stops validation, and the finally block still clears the flag.
                    var created = await _repository.AddAsync(Transfert);
                    if (created == null) return;
                    // Assigning the stored transfer runs the setter again, which retargets the
                    // search and hooks its source changes.
                    Transfert = created;
                }

                // 2. Sauvegarder les lignes + transactions atomiquement
                await _repository.SaveLignesAndTransactions(Transfert, Lignes);
            }
            finally
            {
                // Reset even when the save throws, so validation can be tried again.
                _isValidating = false;
            }

            // Reached only after the save returned without an exception.
            IsReadOnly = true;
            _dialogService.ShowSuccess("Transfert validé avec succès.");

            // Recharger les lignes en lecture seule depuis la DB
            var lignesSansExpiration = await LoadLignesReadOnlyAsync(Transfert.Id);
            // The reloaded lines come from the database, so QteDisponible is left at its default;
            // the new collection is hooked through the setter.
            Lignes = new ObservableCollection<LigneTransfertDto>(
                lignesSansExpiration);
        }

        /// <summary>
        /// Only a validated transfer that is not yet cancelled can be cancelled, and only after the
        /// gate approves the action.
        /// </summary>
        private async Task AnnulerTransfertAsync()
        {
            if (Transfert == null || !IsReadOnly || Transfert.IsAnnule) return;
            if (!await _gate.RequireAsync("TransfertInterdepotJournal", "Annuler")) return;

            // The reversal runs inside the confirmation callback, only when OK is chosen.
            _dialogService.ShowConfirmation(
                "Confirmer l'annulation de ce transfert ? Le stock sera rétabli.",
                "Confirmation",
                async result =>
                {
                    if (result.Result != ButtonResult.OK) return;
                    await _repository.AnnulerTransfert(Transfert.Id);

                    // Recharger pour tout afficher en lecture seule
                    var transfertRecharge = await _repository.GetWithLignesAsync(Transfert.Id);
                    // The reloaded transfer replaces the current one. IsReadOnly stays true and
                    // the displayed lines are not reloaded here.
                    Transfert = transfertRecharge;
                    _dialogService.ShowSuccess("Transfert annulé.");
                });
        }

        /// <summary>
        /// A missing transfer or missing lines give an empty sequence. A missing entry line or
        /// product gives empty text and a price of 0.
        /// </summary>
        private async Task<IEnumerable<LigneTransfertDto>> LoadLignesReadOnlyAsync(int transfertId)
        {
            var t = await _repository.GetWithLignesAsync(transfertId);
            return t?.Lignes?.Select(l => new LigneTransfertDto
            {
                LigneEntreeSetId = l.LigneEntreeSetId,
                NomCommercial = l.LigneEntreeSet?.Produit?.NomCommercial ?? string.Empty,
                Lot = l.LigneEntreeSet?.Lot ?? string.Empty,
                Expiration = l.LigneEntreeSet?.Expiration,
                Qte = l.Qte,
                PrixVente = l.LigneEntreeSet?.PrixVente ?? 0,
            }) ?? [];
        }

        // ────────────────────────────────────────────
        // Navigation
        // ────────────────────────────────────────────

        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A null context or a missing Id parameter leaves id at 0, which opens a new transfer.
            int id = 0;
            navigationContext?.Parameters.TryGetValue("Id", out id);

            if (id > 0)
            {
                var transfert = await _repository.GetWithLignesAsync(id);
                if (transfert != null)
                {
                    Transfert = transfert;
                    // A transfer with stored lines has already been validated. When Lignes is
                    // null, the comparison is false, so only the cancelled flag decides.
                    IsReadOnly = transfert.Lignes?.Count > 0 || transfert.IsAnnule;

                    if (IsReadOnly)
                        Lignes = new ObservableCollection<LigneTransfertDto>(
                            await LoadLignesReadOnlyAsync(id));
                }
            }
            else
            {
                // A new transfer starts now with the principal depot as its source, which also
                // points the lot search at that depot.
                Transfert = new TransfertInterdepotSet
                {
                    Date = DateTime.Now,
                    DepotSourceId = DepotsCache.PrincipalId
                };
                IsReadOnly = false;
                Lignes = [];
            }
        }

        /// <summary>
        /// Returning false makes Prism create a new view and view model for every navigation, so
        /// the state of one transfer is never reused for another.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
    }
}
