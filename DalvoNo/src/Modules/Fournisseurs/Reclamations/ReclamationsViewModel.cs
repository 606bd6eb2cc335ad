/*
 * Loads supplier entries from GetReclamationsAsync using the search panel's predicate, and turns
 * each into invoice-level and line-level rows kept in _allEntries. The settled-status filter and
 * paging then work on that list in memory and refill Entries. A new search or a refresh returns to
 * page zero and reloads from the database, while filter and page changes only re-slice the list.
 * Marking a row settled asks for confirmation, saves through the repository, then updates the row,
 * the counts and the page.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Modules.Principal;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Fournisseurs.Reclamations;

[SecureResource("Reclamations")]
public class ReclamationsViewModel : BindableBase, IViewModelHeader
{
    private readonly EntreeFournisseurRepository _repo;
    private readonly IDialogService _dialogService;

    public EntityViewModelState EntityViewModelState => EntityViewModelState.Update;

    public SearchViewModel<EntreeFournisseurSet> SearchViewModel { get; }

    /// <summary>
    /// Holds only the current page of filtered rows; ApplyFilter refills it in place from the full
    /// list in _allEntries.
    /// </summary>
    public ObservableCollection<ReclamationEntry> Entries { get; } = [];

    private bool _loading;

    // Filtre + pagination
    private FiltreReclamation _filtre = FiltreReclamation.EnAttente;
    /// <summary>
    /// Zero-based page number; it is not clamped, so an index past the last page leaves Entries
    /// empty.
    /// </summary>
    private int _pageIndex;
    private int _pageCount;
    private int _totalCount;
    private int _enAttenteCount;
    private int _regleesCount;

    public FiltreReclamation Filtre
    {
        get => _filtre;
        set
        {
            if (SetProperty(ref _filtre, value))
            {
                RaisePropertyChanged(nameof(IsFiltreToutes));
                RaisePropertyChanged(nameof(IsFiltreEnAttente));
                RaisePropertyChanged(nameof(IsFiltreReglees));
                // Setting the field instead of PageIndex avoids a second ApplyFilter call; the
                // rows are re-filtered from memory, not reloaded.
                _pageIndex = 0;
                RaisePropertyChanged(nameof(PageIndex));
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Assigning false is ignored; only true switches Filtre, whose setter then raises all three
    /// flags so the other two read false.
    /// </summary>
    public bool IsFiltreToutes { get => _filtre == FiltreReclamation.Toutes; set { if (value) Filtre = FiltreReclamation.Toutes; } }
    public bool IsFiltreEnAttente { get => _filtre == FiltreReclamation.EnAttente; set { if (value) Filtre = FiltreReclamation.EnAttente; } }
    public bool IsFiltreReglees { get => _filtre == FiltreReclamation.Reglees; set { if (value) Filtre = FiltreReclamation.Reglees; } }

    public int PageIndex
    {
        get => _pageIndex;
        // Changing page re-slices the in-memory list without querying the database.
        set { if (SetProperty(ref _pageIndex, value)) ApplyFilter(); }
    }

    /// <summary>
    /// Fixed at 50; ApplyFilter uses it both to compute PageCount and to slice pages.
    /// </summary>
    public int PageSize { get; } = 50;

    public int PageCount { get => _pageCount; private set => SetProperty(ref _pageCount, value); }
    public int TotalCount { get => _totalCount; private set => SetProperty(ref _totalCount, value); }
    public int EnAttenteCount { get => _enAttenteCount; private set => SetProperty(ref _enAttenteCount, value); }
    public int RegleesCount { get => _regleesCount; private set => SetProperty(ref _regleesCount, value); }
    /// <summary>Liste brute résultante du prédicat de recherche (avant filtres UI).</summary>
    private List<ReclamationEntry> _allEntries = [];

    public bool IsLoading
    {
        get => _loading;
        private set => SetProperty(ref _loading, value);
    }

    // ── Rafraîchir ──
    public AppCommand RefreshCommand { get; }

    // ── IViewModelHeader : entrée sidebar ──
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/FournisseursSidebar1.png";
    public string Title => "Réclamations";
    public ICommand? PrimaryCommand => null;

    public IEnumerable<ICommand?> SecondaryCommands { get; }

    public ReclamationsViewModel(
        EntreeFournisseurRepository repo,
        IDialogService dialogService)
    {
        _repo = repo;
        _dialogService = dialogService;

        SearchViewModel = new SearchViewModel<EntreeFournisseurSet>(
            repo.DbContextFactory,
            new ReclamationsFixedCriterionDefinitionFactory());
        // A new search predicate returns to the first page and reloads; the load is started
        // without awaiting and is dropped if one is already running.
        SearchViewModel.LinqPredicateGenerated += (_, _) => { _pageIndex = 0; RaisePropertyChanged(nameof(PageIndex)); LoadAsync(); };

        RefreshCommand = new AppCommand(
            async () => { _pageIndex = 0; RaisePropertyChanged(nameof(PageIndex)); await LoadAsync(); },
            () => !IsLoading)
        {
            Icon1Path = "pack://application:,,,/Ressources/Icons/iconReset.png",
            ToolTip = "Recharge la liste des réclamations depuis la base"
        };
        // Re-evaluates the can-execute check whenever IsLoading changes, so refresh stays disabled
        // during a load.
        RefreshCommand.ObservesProperty(() => IsLoading);

        SecondaryCommands = [RefreshCommand];

        // Not awaited: the constructor returns before the rows arrive.
        LoadAsync();
    }

    // ── AppCommand (raccourci sidebar) ──
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Réclamations",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ReclamationSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ReclamationSidebar2.png",
        ToolTip = "Ouvre le suivi des réclamations fournisseurs (factures et lignes)"
    };

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate(RegionNames.TabRegion, nameof(ReclamationsView)));
    }

    // ── Logique ──

    private async Task LoadAsync()
    {
        // A call made while loading is dropped, not queued.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            var predicate = SearchViewModel.GeneratedLinqPredicate;
            var factures = await _repo.GetReclamationsAsync(predicate);

            var entries = new List<ReclamationEntry>();

            // An invoice gives one invoice-level row if its own Reclamation is non-empty, plus one
            // row per line with a non-empty Reclamation; an invoice with neither gives nothing.
            foreach (var f in factures ?? [])
            {
                // Réclamation au niveau de la facture
                if (!string.IsNullOrEmpty(f.Reclamation))
                {
                    // A missing supplier shows as N/A and a missing employee as Admin; Trim
                    // removes the trailing space when Prenom is empty.
                    var entry = new ReclamationEntry
                    {
                        EntreeId = f.Id,
                        Type = ReclamationType.Facture,
                        DateEntree = f.DateEntree,
                        Numero = f.Numero,
                        NomFournisseur = f.Fournisseur?.Nom ?? "N/A",
                        Employe = f.EmployeSet != null
                            ? $"{f.EmployeSet.Nom} {f.EmployeSet.Prenom}".Trim() : "Admin",
                        Reclamation = f.Reclamation,
                        QteReclamation = f.QteReclamation,
                        IsReclamationRegle = f.IsReclamationRegle,
                        OpenEntreeCommand = MakeOpenEntreeCommand(f.Id)
                    };
                    // Assigned after construction because the command's closure needs this entry
                    // instance.
                    entry.ToggleRegleCommand = MakeToggleCommand(entry);
                    entries.Add(entry);
                }

                // Réclamations au niveau des lignes
                foreach (var ligne in f.LigneEntrees ?? [])
                {
                    if (string.IsNullOrEmpty(ligne.Reclamation)) continue;
                    var nomProduit = ligne.Produit?.NomCommercial;
                    // LigneId is set only on these line rows. Detail joins product name and
                    // barcode, so name X with barcode 123 gives X (123); without a product it is
                    // the barcode alone.
                    var entry = new ReclamationEntry
                    {
                        EntreeId = f.Id,
                        LigneId = ligne.Id,
                        Type = ReclamationType.Ligne,
                        DateEntree = f.DateEntree,
                        Numero = f.Numero,
                        NomFournisseur = f.Fournisseur?.Nom ?? "N/A",
                        Employe = f.EmployeSet != null
                            ? $"{f.EmployeSet.Nom} {f.EmployeSet.Prenom}".Trim() : "Admin",
                        Reclamation = ligne.Reclamation,
                        QteReclamation = ligne.QteReclamation,
                        IsReclamationRegle = ligne.IsReclamationRegle,
                        Detail = nomProduit != null
                            ? $"{nomProduit} ({ligne.CodeBarre})"
                            : ligne.CodeBarre,
                        OpenEntreeCommand = MakeOpenEntreeCommand(f.Id)
                    };
                    entry.ToggleRegleCommand = MakeToggleCommand(entry);
                    entries.Add(entry);
                }
            }

            // Counts are taken over the whole result before filtering, so the totals don't depend
            // on the current filter or page.
            _allEntries = entries;
            RefreshCounts();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // Errors are shown rather than rethrown; the finally block still clears IsLoading so
            // refresh becomes available again.
            MessageBox.Show(ex.Message, "Réclamations",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void RefreshCounts()
    {
        TotalCount = _allEntries.Count;
        EnAttenteCount = _allEntries.Count(e => !e.IsReclamationRegle);
        RegleesCount = _allEntries.Count(e => e.IsReclamationRegle);
    }

    /// <summary>Applique le filtre UI (Toutes / À traiter / Réglées) + pagination sur _allEntries.</summary>
    private void ApplyFilter()
    {
        IEnumerable<ReclamationEntry> query = _allEntries;
        query = _filtre switch
        {
            FiltreReclamation.EnAttente => query.Where(e => !e.IsReclamationRegle),
            FiltreReclamation.Reglees => query.Where(e => e.IsReclamationRegle),
            _ => query
        };

        var filtered = query.ToList();
        // Ceiling division: 120 rows give (120 + 49) / 50 = 3 pages, and 0 rows give 0.
        PageCount = PageSize > 0 ? (filtered.Count + PageSize - 1) / PageSize : 0;

        // Page 2 of those 120 rows skips 100 and takes the remaining 20.
        var page = filtered.Skip(_pageIndex * PageSize).Take(PageSize).ToList();

        // The bound collection is cleared and refilled on the UI dispatcher because WPF requires
        // changes to it on that thread; the instance itself is get-only and never replaced.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Entries.Clear();
            foreach (var e in page)
                Entries.Add(e);
        });
    }

    private ICommand? MakeToggleCommand(ReclamationEntry entry)
    {
        return new DelegateCommand(async () => await ToggleAsync(entry));
    }

    private async Task ToggleAsync(ReclamationEntry entry)
    {
        if (entry == null) return;

        bool confirmed = false;
        var message = entry.IsReclamationRegle
            ? "Annuler le règlement de cette réclamation ?"
            : "Marquer cette réclamation comme réglée ?";

        // confirmed is read right after this call, so the toggle relies on the callback having run
        // before ShowConfirmation returns; any result other than OK cancels.
        _dialogService.ShowConfirmation(message, "Confirmation", r =>
            confirmed = r.Result == ButtonResult.OK);

        if (!confirmed) return;

        var newValue = !entry.IsReclamationRegle;
        try
        {
            // Invoice rows are saved by entry id and line rows by line id; LigneId is non-null
            // only for line rows built in LoadAsync.
            if (entry.Type == ReclamationType.Facture)
                await _repo.SetEntreeReclamationRegleeAsync(entry.EntreeId, newValue);
            else
                await _repo.SetLigneReclamationRegleeAsync(entry.LigneId!.Value, newValue);

            // The in-memory flag changes only after the save succeeds, so a failure leaves the row
            // and counts unchanged; under the pending or settled filter the row then drops off the
            // current page.
            entry.IsReclamationRegle = newValue;
            RefreshCounts();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Réclamations",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Commande pour ouvrir l'entrée fournisseur liée.</summary>
    private static ICommand MakeOpenEntreeCommand(int entreeId)
    {
        return new DelegateCommand(() =>
        {
            // The entry id is passed under the key Id to the EntreeFournisseurView navigation
            // target.
            var parameters = new NavigationParameters { { "Id", entreeId } };
            Application.Current.Dispatcher.Invoke(() =>
                PrincipalViewModel.RegionManager.RequestNavigate(RegionNames.TabRegion, "EntreeFournisseurView", parameters));
        });
    }
}
