/*
 * Shows the amounts still owed to suppliers, by due date, one page at a time. A filter change, a
 * new search predicate, a sort change or a refresh sets the page back to the first one and calls
 * LoadAsync; a page change calls it directly. LoadAsync runs the page, count and totals queries on
 * the repository at the same time, with the same predicate and due-state flag. A load asked for
 * while another runs becomes one pending reload. The static AppCommand opens CreancesView in the
 * tab region.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Fournisseurs.Creances;

/// <summary>
/// État des créances fournisseurs (Échus / À venir / Tous) : montants restant dus aux fournisseurs,
/// par échéance, avec pagination, recherche et totaux.
/// </summary>
[SecureResource("Creances")]
public class CreancesViewModel : BindableBase, IViewModelHeader
{
    /// <summary>
    /// The state is always display; nothing on this screen is edited.
    /// </summary>
    public EntityViewModelState EntityViewModelState => EntityViewModelState.Display;

    /// <summary>Recherche sur les factures fournisseurs.</summary>
    public SearchViewModel<EntreeFournisseurSet> SearchViewModel { get; }

    /// <summary>
    /// Supplies the three paged queries and the DbContext factory used by the search.
    /// </summary>
    private readonly FournisseursRepository _repo;

    private FiltreCreance _filtre;
    public FiltreCreance Filtre
    {
        get => _filtre;
        set
        {
            // SetProperty returns false for an unchanged value, so picking the same filter again
            // does not reload.
            if (SetProperty(ref _filtre, value))
            {
                // The three toggles are computed from _filtre, so each is raised again for the
                // bound buttons to update.
                RaisePropertyChanged(nameof(IsFiltreTous));
                RaisePropertyChanged(nameof(IsFiltreEchus));
                RaisePropertyChanged(nameof(IsFiltreAVenir));
                // The field is written rather than PageIndex, so that its setter does not start a
                // second LoadAsync.
                _pageIndex = 0;
                _ = LoadAsync();
            }
        }
    }

    /// <summary>
    /// Bascules exclusives pour le filtre « Tous / Échus / À venir ». Ces propriétés se
    /// délèguent simplement au champ <see cref="Filtre"/>.
    /// </summary>
    public bool IsFiltreTous
    {
        get => _filtre == FiltreCreance.Tous;
        set
        {
            // A false value is ignored: a toggle goes false when another is checked, and that
            // other setter already sets the filter.
            if (value)
            {
                Filtre = FiltreCreance.Tous;
            }
        }
    }

    /// <summary>Voir <see cref="IsFiltreTous"/>.</summary>
    public bool IsFiltreEchus
    {
        get => _filtre == FiltreCreance.Echus;
        set
        {
            if (value)
            {
                Filtre = FiltreCreance.Echus;
            }
        }
    }

    /// <summary>Voir <see cref="IsFiltreTous"/>.</summary>
    public bool IsFiltreAVenir
    {
        get => _filtre == FiltreCreance.AVenir;
        set
        {
            if (value)
            {
                Filtre = FiltreCreance.AVenir;
            }
        }
    }

    private int _pageIndex;
    /// <summary>
    /// Page courante (0-indexée).
    /// </summary>
    public int PageIndex
    {
        get => _pageIndex;
        set
        {
            // Only a real page change reloads.
            if (SetProperty(ref _pageIndex, value))
            {
                _ = LoadAsync();
            }
        }
    }

    private int _pageCount;
    public int PageCount
    {
        get => _pageCount;
        private set => SetProperty(ref _pageCount, value);
    }

    public decimal TotalEchu { get; private set; }
    public decimal TotalAVenir { get; private set; }
    /// <summary>
    /// Computed and not stored; it is raised with the two totals after each load.
    /// </summary>
    public decimal Total => TotalEchu + TotalAVenir;

    public ObservableCollection<CreanceEntry> Entries { get; } = [];
    public int PageSize { get; } = 50;

    private string _sortColumn;
    private bool _sortDescending;

    /// <summary>
    /// Blocks loads from overlapping. _reloadPending records a request that arrived during a load.
    /// </summary>
    private bool _loading;
    private bool _reloadPending;
    public bool IsLoading
    {
        get => _loading;
        set => SetProperty(ref _loading, value);
    }

    public CreancesViewModel(FournisseursRepository repo)
    {
        _repo = repo;

        SearchViewModel = new SearchViewModel<EntreeFournisseurSet>(repo.DbContextFactory, new CreancesFixedCriterionDefinitionFactory());
        // Each new search predicate returns to the first page and reloads.
        SearchViewModel.LinqPredicateGenerated += (_, _) =>
        {
            _pageIndex = 0;
            _ = LoadAsync();
        };

        RefreshCommand = new AppCommand(() =>
        {
            _pageIndex = 0;
            // Réinitialise la recherche en même temps que la grille.
            SearchViewModel.ResetCommand.Execute(null);
            _ = LoadAsync();
        }, () => !IsLoading)
        {
            Icon1Path = "pack://application:,,,/Ressources/Icons/iconReset.png",
            ToolTip = "Réinitialise les filtres et recharge la liste des créances",
        };
        // CanExecute is checked again whenever IsLoading changes, so refresh is disabled during a
        // load.
        RefreshCommand.ObservesProperty(() => IsLoading);

        SecondaryCommands = [RefreshCommand];

        SortChangedCommand = new DelegateCommand<object>(OnSortChanged);

        // Not awaited; LoadAsync reports its own errors.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Calls made while a load is running return at once. They are remembered, and one more load
        // runs when the current one ends.
        if (IsLoading)
        {
            _reloadPending = true;
            return;
        }

        IsLoading = true;
        try
        {
            // Without a search predicate, every row matches.
            var predicate = SearchViewModel.GeneratedLinqPredicate ?? (_ => true);
            // true keeps only overdue entries, false only upcoming ones, null both; Tous falls to
            // the default case.
            bool? etatFin = _filtre switch
            {
                FiltreCreance.Echus => true,
                FiltreCreance.AVenir => false,
                _ => null,
            };

            // The three tasks start before any await so they run together, and they share
            // predicate and etatFin so the count and totals match the page.
            var pageTask = _repo.GetCreancesPageAsync(predicate, etatFin, _pageIndex, PageSize, _sortColumn, _sortDescending);
            var countTask = _repo.GetCreancesCountAsync(predicate, etatFin);
            var totalsTask = _repo.GetCreancesTotalsAsync(predicate, etatFin);
            await Task.WhenAll(pageTask, countTask, totalsTask);

            // Ceiling division: 101 rows with PageSize 50 gives (101 + 49) / 50 = 3 pages, 0 rows
            // gives 0; the guard avoids dividing by zero.
            PageCount = PageSize > 0 ? (countTask.Result + PageSize - 1) / PageSize : 0;
            TotalEchu = totalsTask.Result.Item1;
            TotalAVenir = totalsTask.Result.Item2;
            // These properties have plain private setters that raise nothing, so notifications are
            // sent here.
            RaisePropertyChanged(nameof(TotalEchu));
            RaisePropertyChanged(nameof(TotalAVenir));
            RaisePropertyChanged(nameof(Total));

            // The bound collection is changed on the UI thread; it is cleared and then refilled
            // with the new page.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Entries.Clear();
                foreach (var o in pageTask.Result)
                {
                    Entries.Add(o);
                }
            });
        }
        catch (Exception ex)
        {
            // On failure the message is shown; if the page did not load, the grid keeps its
            // earlier rows.
            MessageBox.Show(ex.Message, "Créances", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success or failure, so refresh becomes enabled again and a pending reload
            // still starts.
            IsLoading = false;
            if (_reloadPending)
            {
                // Cleared before reloading, so several requests made during one load lead to a
                // single extra load.
                _reloadPending = false;
                _ = LoadAsync();
            }
        }
    }

    private void OnSortChanged(object args)
    {
        // A sort change returns to the first page and reloads.
        _pageIndex = 0;
        _ = LoadAsync();
    }

    /// <summary>
    /// A static command, shared across instances and usable before the view model exists.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Créances",
        Icon1Path = "pack://application:,,,/Ressources/Icons/CreancesFournisseursSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/CreancesFournisseursSidebar2.png",
        ToolTip = "Ouvre la liste des créances fournisseurs échues et à venir",
    };

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Navigation by view name into the region named TabRegion, run on the UI thread.
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(CreancesView));
        });
    }

    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/FournisseursSidebar1.png";
    public string Title => "Créances Fournisseurs";
    public ICommand PrimaryCommand => null;
    public IEnumerable<ICommand> SecondaryCommands { get; }
    /// <summary>
    /// Also resets the search criteria before reloading.
    /// </summary>
    public AppCommand RefreshCommand { get; }
    public DelegateCommand<object> SortChangedCommand { get; }
}
