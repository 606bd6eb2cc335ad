/*
 * View model for the DCI tab: it lists DCI entities through the inherited search and projection
 * machinery and, when a row is consulted, loads the full DCI plus a paged list of the SPMedicament
 * rows linked to it. A static sidebar command navigates the tab region to DCIView. Consulting goes
 * OnConsultEntity → ConsultEntityAction → InitMedicamentsPagingAsync, which counts the linked
 * medicines, sets the page count and loads page 0. Later pages load when MedicamentsPageIndex is
 * set. _currentDciId is the shared state tying those page loads to the last consulted DCI, and
 * each query opens its own short-lived DbContext from the injected factory.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.DCIs
{
    [DalvoNo.Core.Security.Attributes.SecureResource("DCI")]
    public class DCIViewModel : EntityViewModel<DCI>, INavigationAware, IViewModelHeader
    {
        #region Commands
        /// <summary>
        /// Being static, it exists without any instance of this view model; running it only
        /// requests navigation, on the UI dispatcher.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "DCIs",
            Icon1Path = "pack://application:,,,/Ressources/Icons/DCIsSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/DCIsSidebar2.png",
            ToolTip = "Ouvre la liste des dénominations communes internationales (DCI)"
        };

        /// <summary>
        /// Enum.GetValues returns members sorted by underlying value, so this list and the ones
        /// below follow that order.
        /// </summary>
        public IEnumerable<ModeAdministration> ModeAdministrationValues { get; } =
            Enum.GetValues(typeof(ModeAdministration)).Cast<ModeAdministration>();

        #region Enum Values
        public IEnumerable<DureeTraitement> DureeTraitementValues { get; } =
            Enum.GetValues(typeof(DureeTraitement)).Cast<DureeTraitement>();
        public IEnumerable<InteractionAlcool> InteractionAlcoolValues { get; } =
            Enum.GetValues(typeof(InteractionAlcool)).Cast<InteractionAlcool>();
        public IEnumerable<Grossesse> GrossesseValues { get; } =
            Enum.GetValues(typeof(Grossesse)).Cast<Grossesse>();
        public IEnumerable<Allaitement> AllaitementValues { get; } =
            Enum.GetValues(typeof(Allaitement)).Cast<Allaitement>();
        public IEnumerable<Pediatrie> PediatrieValues { get; } =
            Enum.GetValues(typeof(Pediatrie)).Cast<Pediatrie>();
        public IEnumerable<SujetAge> SujetAgeValues { get; } =
            Enum.GetValues(typeof(SujetAge)).Cast<SujetAge>();
        public IEnumerable<InsuffisanceAdaptation> InsuffisanceAdaptationValues { get; } =
            Enum.GetValues(typeof(InsuffisanceAdaptation)).Cast<InsuffisanceAdaptation>();
        public IEnumerable<Conservation> ConservationValues { get; } =
            Enum.GetValues(typeof(Conservation)).Cast<Conservation>();
        #endregion



        #endregion

        /// <summary>
        /// The base receives the repository, the key selector d =&gt; d.Id and the search view
        /// model; the context factory is kept for medicine queries, which read SPMedicament
        /// directly rather than through the DCI repository.
        /// </summary>
        public DCIViewModel(DalvoNo.Core.DataAccess.Repository<DCI> repository,
            DalvoNo.Core.Searching.SearchViewModel<DCI> searchViewModel, Func<DbContext> dbContextFactory)
            : base(repository, d => d.Id, searchViewModel: searchViewModel)
        {
            _dbContextFactory = dbContextFactory;
            // List rows are therefore DCIDto values, which is why DisplayEntity is typed on
            // DCIDto.
            CurrentProjector = d => new DCIDto
            {
                Id = d.Id, Code = d.Code, Nom = d.Nom, ModeAdministration = d.ModeAdministration,
                EstStupefiant = d.EstStupefiant, EstPsychotrope = d.EstPsychotrope,
                NecessiteOrdonnance = d.NecessiteOrdonnance, ValidePharmacien = d.ValidePharmacien
            };
            DisplayEntity = new Prism.Commands.DelegateCommand<DCIDto>(OnConsultEntity);
            // Starts the inherited refresh at the end of construction, after the projector and
            // display command are assigned.
            RefreshCommand.Execute();
        }

        #region IViewModelHeader
        /// <summary>
        /// Null-forgiving: relies on Icon1Path being set in the static command's initializer.
        /// </summary>
        public string IconParentCommand => AppCommand.Icon1Path!;
        public string Title => "DCIs";
        public ICommand? PrimaryCommand => null;
        public IEnumerable<ICommand>? SecondaryCommands { get; set; }
        #endregion

        #region DCI → Médicaments liés
        /// <summary>Page size pour les médicaments d'une DCI</summary>
        private const int MedicamentsPageSize = 8;

        public ObservableCollection<DciMedicamentDto> MedicamentsOfDci { get; } = new();

        /// <summary>
        /// 0 means no DCI consulted yet; LoadMedicamentsPageAsync returns without querying while
        /// this is 0 or less.
        /// </summary>
        private int _currentDciId = 0;

        private int _medicamentsTotalCount;
        public int MedicamentsTotalCount
        {
            get => _medicamentsTotalCount;
            set => SetProperty(ref _medicamentsTotalCount, value);
        }

        private int _medicamentsPageCount;
        public int MedicamentsPageCount
        {
            get => _medicamentsPageCount;
            set => SetProperty(ref _medicamentsPageCount, value);
        }

        private int _medicamentsPageIndex;
        public int MedicamentsPageIndex
        {
            get => _medicamentsPageIndex;
            set
            {
                // Loads only when the value actually changes and is non-negative; an index past
                // the last page is not clamped, so Skip returns no rows and the list empties.
                if (SetProperty(ref _medicamentsPageIndex, value) && value >= 0)
                    _ = LoadMedicamentsPageAsync(value);
            }
        }
        private readonly Func<DbContext> _dbContextFactory;

        private async Task ConsultEntityAction(DCIDto dto)
        {
            // A null row is ignored; otherwise the full DCI is reloaded by Id because the DTO
            // carries only list columns.
            if (dto is null) return;

            DisplayedEntity = await _repository.GetFirstOrDefaultAsync(d => d.Id == dto.Id);

            // Initialiser le paging sur les médicaments liés à cette DCI
            await InitMedicamentsPagingAsync(dto.Id);
        }

        private async Task InitMedicamentsPagingAsync(int dciId)
        {
            // Set before any query so the page load at the end filters on this DCI.
            _currentDciId = dciId;

            // Count via requête dédiée (sans materialiser les entités)
            using (DbContext ctx = _dbContextFactory())
            {
                // Counts in SQL on a separate context disposed by the using block, without loading
                // entities.
                int count = await ctx.Set<SPMedicament>()
                                      .AsNoTracking()
                                      .CountAsync(m => m.DCIId == dciId);

                MedicamentsTotalCount = count;
            }
            // Ceiling division with a floor of 1: 17 medicines give (17+7)/8 = 3 pages, 16 give 2,
            // and 0 still gives 1.
            MedicamentsPageCount = Math.Max(1,
                (MedicamentsTotalCount + MedicamentsPageSize - 1) / MedicamentsPageSize);

            // Writes the field directly and raises the change by hand, so the pager shows page 0
            // without the setter starting a second, unawaited load.
            _medicamentsPageIndex = 0;
            RaisePropertyChanged(nameof(MedicamentsPageIndex));

            await LoadMedicamentsPageAsync(0);
        }

        private async Task LoadMedicamentsPageAsync(int pageIndex)
        {
            if (_currentDciId <= 0) return;

            // Created outside a using block, so the finally below is what releases it, including
            // when the query throws.
            DbContext ctx = _dbContextFactory();
            // Ordering by NomCommercial then Id keeps Skip/Take pages stable; page index 2 skips
            // 16 rows and takes the next 8.
            try
            {
                // Projection SQL uniquement
                List<DciMedicamentDto> meds = await ctx.Set<SPMedicament>()
                          .AsNoTracking()
                                  .Where(m => m.DCIId == _currentDciId)
                          .OrderBy(m => m.NomCommercial)
                    .ThenBy(m => m.Id)   // Tie-breaker déterministe — évite doublons SKIP/TAKE
                    .Skip(pageIndex * MedicamentsPageSize)
                    .Take(MedicamentsPageSize)
                          .Select(m => new DciMedicamentDto
                          {
                              NomCommercial = m.NomCommercial,
                              Dosage = m.Dosage,
                              CodeBarre = m.CodeBarre,
                              QteStock = m.QteStock,
                              EstGenerique = m.EstGenerique,
                              Remboursable = m.Remboursable
                          })
                                  .ToListAsync();

                // The await may resume off the UI thread, so the bound collection is rebuilt on
                // the dispatcher: one clear, then one add per row.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MedicamentsOfDci.Clear();
                    foreach (DciMedicamentDto m in meds)
                        MedicamentsOfDci.Add(m);
                });
            }
            finally
            {
                ctx?.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// async void bridge, because DelegateCommand takes a synchronous handler; exceptions from
        /// ConsultEntityAction surface on the synchronization context, not as a returned task.
        /// </summary>
        private async void OnConsultEntity(DCIDto dto)
        {
            await ConsultEntityAction(dto);
        }


        /// <summary>
        /// Uses the static RegionManager from PrincipalViewModel to navigate the region named
        /// TabRegion to DCIView.
        /// </summary>
        private static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(DCIView));
            });
        }

        #region INavigationAware
        /// <summary>
        /// Returning true lets Prism reuse an existing instance for every navigation to DCIView
        /// instead of creating a new one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        public void OnNavigatedTo(NavigationContext navigationContext) { }
        #endregion
    }
}
