/*
 * Edits preparations: each one carries lots and a basket of pharmacy service lines, and the
 * service total is added to the lots total to give TotalNet. The constructor wraps validation in
 * the critical action gate and asks for confirmation before lots are removed. It also builds the
 * client loader, hooks the three validation events and starts the list refresh and the service
 * load in the background without waiting. A new preparation takes its service lines through the
 * entity before saving; an existing one has its stored lines deleted and re-added after saving.
 * EditPreparationAction loads an uncashed preparation into the editor, from the edit command or
 * from navigation with an Id.
 */
using Prism.Commands;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;
using DalvoNo.Models.Enums;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.LignesSorties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DalvoNo.Modules.Sorties.Preparations
{
    public class PreparationViewModel : SortieEntityViewModel<Preparation, LigneSortieSet>
    {
        /// <summary>
        /// Kept to load a preparation by id and to save the bar code written after creation.
        /// </summary>
        private readonly Repository<Preparation> _prepRepository;
        private readonly Repository<ServicePharmacieSet> _serviceRepository;
        private readonly Repository<LigneServicePreparationSet> _ligneServiceRepository;
        /// <summary>
        /// Set in BeforeValiderHandler and read in AfterValiderHandler, so that a freshly created
        /// preparation, whose lines went in through the entity, is not rewritten a second time.
        /// </summary>
        private bool _isNewEntity;
        private IList<ServicePharmacieSet> _servicesDisponibles = new List<ServicePharmacieSet>();
        private ServicePharmacieSet? _selectedService;
        private int _serviceQuantite = 1;
        /// <summary>
        /// Sum of every service line's Total, which TotalsUpdateRequestedHandler adds to the lots
        /// total.
        /// </summary>
        private decimal _serviceLinesTotal;

        public IEnumerable<FormeGaleniqueFinale> FormesGaleniques { get; } = Enum.GetValues(typeof(FormeGaleniqueFinale)).Cast<FormeGaleniqueFinale>();

        public ObservableCollection<ForeignKeyEntity> Clients
        {
            get
            {
                // Reading Clients starts the load; the IsLoaded handler set up in the constructor
                // raises Clients again so bindings pick up the filled collection.
                fkLoader.EnsureLoaded();
                return fkLoader.Collection;
            }
        }

        public IList<ServicePharmacieSet> ServicesDisponibles
        {
            get => _servicesDisponibles;
            private set => SetProperty(ref _servicesDisponibles, value);
        }

        public ServicePharmacieSet? SelectedService
        {
            get => _selectedService;
            set => SetProperty(ref _selectedService, value);
        }

        public int ServiceQuantite
        {
            get => _serviceQuantite;
            set => SetProperty(ref _serviceQuantite, value);
        }

        public ObservableCollection<LigneServicePreparationSet> ServiceLines { get; } = new();

        public decimal ServiceLinesTotal
        {
            get => _serviceLinesTotal;
            private set => SetProperty(ref _serviceLinesTotal, value);
        }

        public ICommand AddServiceCommand { get; }

        public ICommand RemoveServiceCommand { get; }

        public event EventHandler? InputRequested;

        public ICommand GetLigneSortiesCommand { get; }
        
        public ICommand EditPreparationCommand { get; }

        public PreparationViewModel(
            Repository<Preparation> repository,
            LigneSortieViewModel<LigneSortieSet> ligneSortieViewModel,
            Repository<LigneSortieSet> ligneSortieRepository,
            IForeignKeyCacheService foreignKeyCacheService,
            Repository<ServicePharmacieSet> serviceRepository,
            Repository<LigneServicePreparationSet> ligneServiceRepository,
            ICriticalActionGate criticalActionGate)
            : base(repository, ligneSortieRepository, ligneSortieViewModel, foreignKeyCacheService)
        {
            _prepRepository = repository;
            _serviceRepository = serviceRepository;
            _ligneServiceRepository = ligneServiceRepository;

            // Wraps the command already assigned by the base constructor, so validating goes
            // through the gate under this journal and action name.
            ValiderCommand = criticalActionGate.Gated(
    ValiderCommand,
    "JournalPreparation",
    "Create");

            LigneSortieViewModel.RemoveAllCommand.WithConfirmation = true;
            LigneSortieViewModel.RemoveAllCommand.ConfirmationMsg = "Voulez-vous supprimer tous les lots ?";
            LigneSortieViewModel.RemoveLigneSortieCommand.WithConfirmation = true;
            LigneSortieViewModel.RemoveLigneSortieCommand.ConfirmationMsg = "Voulez-vous supprimer ce lot ?";

            // Active clients come from the foreign-key cache, shown as "Nom Prenom" and ordered by
            // Nom.
            fkLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<ClientSet>(_foreignKeyCacheService,
                p => p.Nom + " " + p.Prenom,
                iQueriable => iQueriable.OrderBy(p => p.Nom)
            );

            fkLoader.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(fkLoader.IsLoaded))
                    RaisePropertyChanged(nameof(Clients));
            };

            BeforeValider += BeforeValiderHandler;
            AfterValiderNouveau += AfterValiderNouveauHandler;
            AfterValider += AfterValiderHandler;

            RefreshPredicate = _ => true;
            // The list refresh runs on a background task that nothing awaits, so the constructor
            // returns before the list is filled.
            _ = Task.Run(RefreshCommand.Execute);

            GetLigneSortiesCommand = new DelegateCommand<Preparation>(async p => await GetLigneSortiesByPreparationAsync(p));

            // A null preparation cannot be edited, because null?.EstEncaissee == false evaluates
            // to false.
            EditPreparationCommand = new DelegateCommand<Preparation>(
                async p => await EditPreparationAction(p),
                p => p?.EstEncaissee == false);

            // ObservesProperty re-runs CanAddService whenever SelectedService changes, which
            // enables or disables the button.
            AddServiceCommand = new DelegateCommand(AddServiceAction, CanAddService)
                .ObservesProperty(() => SelectedService);

            RemoveServiceCommand = new DelegateCommand<LigneServicePreparationSet>(RemoveServiceAction);

            // Adding, removing or clearing lines updates the total, but changing the Quantite of a
            // line already in the list does not.
            ServiceLines.CollectionChanged += (_, _) => RefreshServiceLinesTotal();

            // Runs without being awaited; ServicesDisponibles is replaced when the load finishes,
            // and its setter raises the change.
            _ = LoadServicesAsync();
        }

        private bool CanAddService() => SelectedService is not null;

        private void AddServiceAction()
        {
            if (SelectedService is null) return;

            // Quantities below 1 are raised to 1, so 0 or -3 adds one unit.
            var quantite = ServiceQuantite < 1 ? 1 : ServiceQuantite;

            // A service appears on one line only: adding it with 2 and then with 3 leaves one line
            // with Quantite 5.
            var existing = ServiceLines.FirstOrDefault(l => l.ServicePharmacieSetId == SelectedService.Id);
            if (existing is not null)
            {
                existing.Quantite += quantite;
            }
            else
            {
                ServiceLines.Add(new LigneServicePreparationSet
                {
                    ServicePharmacieSetId = SelectedService.Id,
                    Nom = SelectedService.Nom,
                    PrixUnitaire = SelectedService.Prix,
                    Quantite = quantite
                });
            }

            // Recomputed here because increasing an existing line's Quantite does not trigger
            // CollectionChanged; TotalNet is then refreshed and the quantity box goes back to 1.
            RefreshServiceLinesTotal();
            TotalsUpdateRequestedHandler(this, EventArgs.Empty);
            ServiceQuantite = 1;
        }

        private void RemoveServiceAction(LigneServicePreparationSet? ligne)
        {
            if (ligne is null) return;
            ServiceLines.Remove(ligne);
            RefreshServiceLinesTotal();
            TotalsUpdateRequestedHandler(this, EventArgs.Empty);
        }

        private void RefreshServiceLinesTotal()
        {
            ServiceLinesTotal = ServiceLines.Sum(l => l.Total);
        }

        private async Task LoadServicesAsync()
        {
            var services = await _serviceRepository.GetAllAsync(_ => true);
            // A null result becomes an empty list, so the picker always has a collection to bind.
            ServicesDisponibles = services ?? new List<ServicePharmacieSet>();
        }

        private void BeforeValiderHandler(object? sender, EventArgs e)
        {
            // Captured before saving, because the save assigns an Id and the after-save handlers
            // need to know which path was taken.
            _isNewEntity = Entity.Id == 0;

            // Without an open cash session a warning is shown, and the rest of this handler is
            // skipped, including setting the session, the expiration and the lines.
            if (PrincipalViewModel.SessionCaisse is null || PrincipalViewModel.SessionCaisse.Id == 0)
            {
                System.Windows.MessageBox.Show(
                    "Aucune session caisse active.", "Validation",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            Entity.SessionSetId = PrincipalViewModel.SessionCaisse.Id;

            // An unset expiration defaults to one month from today.
            if (Entity.Expiration == default)
                Entity.Expiration = DateTime.Today.AddMonths(1);

            // Existing preparations leave LigneServices alone here; their lines are replaced in
            // AfterValiderHandler.
            if (_isNewEntity)
                Entity.LigneServices = ServiceLines.ToList();
        }

        /// <summary>
        /// The sender is the preparation just created, so its Id is known. With Id 42 the code is
        /// "L0000042", saved by a second update.
        /// </summary>
        private async void AfterValiderNouveauHandler(object? sender, EventArgs e)
        {
            var prep = (Preparation)sender!;
            prep.CodeBarre = $"L{prep.Id:D7}";
            await _prepRepository.UpdateAsync(prep);

            // Copies the code onto the listed row so the grid shows it without a reload.
            var entry = ProjectedEntities.OfType<Preparation>().FirstOrDefault(p => p.Id == prep.Id);
            if (entry is not null) entry.CodeBarre = prep.CodeBarre;

            ResetServiceState();
            NouveauAction();
            // The next preparation starts with an empty basket, not with this one's lots.
            LigneSortieViewModel.ProjectedEntities.Clear();
        }

        private async void AfterValiderHandler(object? sender, EventArgs e)
        {
            // New preparations are finished by AfterValiderNouveauHandler instead.
            if (_isNewEntity) return;

            var prepId = Entity.Id;

            // Stored lines are replaced wholesale: each old row is deleted, then each basket line
            // is added as a new row tied to prepId, without its earlier Id.
            var lignes = await _ligneServiceRepository.GetAllAsync(s => s.PreparationId == prepId);
            foreach (var ancien in lignes ?? new List<LigneServicePreparationSet>())
                await _ligneServiceRepository.DeleteAsync(ancien);

            foreach (var service in ServiceLines)
            {
                await _ligneServiceRepository.AddAsync(new LigneServicePreparationSet
                {
                    PreparationId = prepId,
                    ServicePharmacieSetId = service.ServicePharmacieSetId,
                    Nom = service.Nom,
                    PrixUnitaire = service.PrixUnitaire,
                    Quantite = service.Quantite
                });
            }
            // Detaches the lot editor and empties the basket, starts a blank preparation, then
            // reloads the list to show the saved changes.
            LigneSortieViewModel.SortieSet = null;
            ResetServiceState();
            NouveauAction();
            LigneSortieViewModel.ProjectedEntities.Clear();
            RefreshCommand.Execute();
        }

        /// <summary>
        /// Lots 120.00 plus two services at 15.00 give a TotalNet of 150.00; nothing is written
        /// while Entity is null.
        /// </summary>
        protected override void TotalsUpdateRequestedHandler(object? sender, EventArgs e)
        {
            base.TotalsUpdateRequestedHandler(sender, e);
            if (Entity is not null)
                Entity.TotalNet = Entity.TotalSortie + ServiceLinesTotal;
        }

        private async Task EditPreparationAction(Preparation prep)
        {
            // Checked again here because navigation calls this method directly, without the
            // command's CanExecute.
            if (prep is null || prep.EstEncaissee) return;

            // The lines are fetched before Entity is switched; a null result is treated as an
            // empty list.
            var lignesService = await _ligneServiceRepository.GetAllAsync(s => s.PreparationId == prep.Id) ?? new();

            Entity = prep;

            // The basket is rebuilt from new objects that keep the stored Id and PreparationId,
            // replacing whatever was being edited before.
            ServiceLines.Clear();
            foreach (var ligne in lignesService)
                ServiceLines.Add(new LigneServicePreparationSet
                {
                    Id = ligne.Id,
                    PreparationId = ligne.PreparationId,
                    ServicePharmacieSetId = ligne.ServicePharmacieSetId,
                    Nom = ligne.Nom,
                    PrixUnitaire = ligne.PrixUnitaire,
                    Quantite = ligne.Quantite
                });

            RefreshServiceLinesTotal();
            TotalsUpdateRequestedHandler(this, EventArgs.Empty);

            // Setting SortieSet last points the lot editor at the preparation once services and
            // totals are in place; its lots are then loaded, and each one loaded recomputes the
            // totals.
            LigneSortieViewModel.SortieSet = prep;
            // Only the lots of this preparation are loaded into the lot editor.
            LigneSortieViewModel.RefreshPredicate = l => l.SortieId == prep.Id;
            LigneSortieViewModel.RefreshCommand.Execute();
        }

        /// <summary>
        /// Puts the service picker and basket back to their starting state, as for a new
        /// preparation.
        /// </summary>
        private void ResetServiceState()
        {
            ServiceLines.Clear();
            ServiceLinesTotal = 0m;
            SelectedService = null;
            ServiceQuantite = 1;
        }

        private async Task GetLigneSortiesByPreparationAsync(Preparation? preparation)
        {
            if (preparation is null) return;
            // Lots are fetched only when the collection is empty; an already loaded collection is
            // left as is, and a null one is treated as empty.
            if ((preparation.LigneSortieSets?.Count ?? 0) != 0) return;

            // Because of ConfigureAwait(false), the assignment may run off the UI thread. Only
            // LigneSortieSet results of the projection are kept.
            preparation.LigneSortieSets = [
                .. (await _ligneSortieRepository.GetOffsetPaginatedIPKablesAsync(
                    LigneSortieViewModel.CurrentProjector,
                    ls => ls.SortieId == preparation.Id).ConfigureAwait(false)).OfType<LigneSortieSet>()];
        }

        /// <summary>
        /// The session check runs first; without a session the method returns before any loading.
        /// </summary>
        public override async void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (!EnsureSessionOrCloseTab())
                return;

            // A null context or a missing or non-positive Id falls through to the base navigation.
            // A valid Id that matches no preparation leaves the editor unchanged.
            if (navigationContext?.Parameters.TryGetValue<int>("Id", out var id) == true && id > 0)
            {
                var model = await _prepRepository.GetByIdAsync(id);
                if (model is not null)
                    await EditPreparationAction(model);
            }
            else
            {
                base.OnNavigatedTo(navigationContext);
            }
        }
    }
}
