/*
 * Loads supplier debts from the repository on first navigation or on refresh, then derives each
 * row's share and bar width, the total, the average and the top-5 concentration. The results are
 * pushed to bound properties on the UI thread, and a snapshot is published to the synthesis panel.
 * IsLoading drives the command's enabled state and is checked inside LoadAsync, so a second load
 * is refused while one runs. A static AppCommand opens the view in the tab region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.DettesFournisseurs;

[SecureResource("DettesFournisseurs")]
public class DettesFournisseursViewModel : BindableBase, INavigationAware
{
    private readonly DettesFournisseursRepository _repo;
    private bool _isLoading;
    private List<DetteFournisseurRow> _rows = new();
    private PieChartData _pie = new();
    /// <summary>
    /// Display strings start as placeholders written with a comma decimal, so the tab shows zeros
    /// before the first load.
    /// </summary>
    private string _totalDettesStr = "0,00";
    private int _nbDebiteurs;
    private string _plusGrosDebiteur = "—";
    private string _plusGrosMontantStr = "0,00";
    private string _detteMoyenneStr = "0,00";
    private string _concentrationTop5Str = "0 %";

    public DettesFournisseursViewModel(DettesFournisseursRepository repository)
    {
        _repo = repository;
        // ObservesProperty re-queries CanExecute whenever IsLoading changes, so the refresh button
        // is disabled during a load.
        RefreshCommand = new DelegateCommand(
            async () => await LoadAsync(),
            () => !IsLoading).ObservesProperty(() => IsLoading);
    }

    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public DelegateCommand RefreshCommand { get; }
    public List<DetteFournisseurRow> Rows { get => _rows; set => SetProperty(ref _rows, value); }
    public PieChartData Pie { get => _pie; set => SetProperty(ref _pie, value); }
    public string TotalDettesStr { get => _totalDettesStr; set => SetProperty(ref _totalDettesStr, value); }

    public int NbDebiteurs { get => _nbDebiteurs; set => SetProperty(ref _nbDebiteurs, value); }
    public string PlusGrosDebiteur { get => _plusGrosDebiteur; set => SetProperty(ref _plusGrosDebiteur, value); }
    public string PlusGrosMontantStr { get => _plusGrosMontantStr; set => SetProperty(ref _plusGrosMontantStr, value); }
    public string DetteMoyenneStr { get => _detteMoyenneStr; set => SetProperty(ref _detteMoyenneStr, value); }
    public string ConcentrationTop5Str { get => _concentrationTop5Str; set => SetProperty(ref _concentrationTop5Str, value); }

    public SyntheseViewModel Synthese { get; } = new("Dettes fournisseurs");

    private async Task LoadAsync()
    {
        // Checked here as well as in CanExecute because OnNavigatedTo calls this method directly.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            List<DetteFournisseurRow> rows;
            // A repository failure is reported to the user and the figures already shown are kept.
            try { rows = await _repo.GetDettesAsync(); }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                    MessageBox.Show($"Impossible de charger les dettes fournisseurs : {ex.Message}",
                        "Dettes fournisseurs", MessageBoxButton.OK, MessageBoxImage.Error));
                // Returning before any assignment leaves Rows and the summary strings unchanged,
                // and the finally block still clears IsLoading.
                return;
            }

            decimal total = 0m;
            foreach (var r in rows) total += r.Dette;

            // Share of the total in percent: debts of 300 and 100 give a total of 400, so 75 and
            // 25. A zero total yields 0 instead of dividing by zero.
            foreach (var r in rows)
                r.Pourcent = total > 0 ? (double)(r.Dette / total) * 100.0 : 0;

            // Bars are scaled so the largest debt spans 360: with a max of 300, a debt of 100 gets
            // 120. Max is skipped on an empty list because it would throw on an empty sequence.
            var max = rows.Count > 0 ? rows.Max(r => r.Dette) : 0m;
            foreach (var r in rows)
                r.BarWidth = max > 0 ? (double)(r.Dette / max) * 360.0 : 0;

            var pie = PieBuilder.Build("RÉPARTITION DES DETTES PAR FOURNISSEUR",
                rows.Select(r => (r.Fournisseur, r.Dette)));

            // The top debtor and the top-5 sum come from the first rows in the order the
            // repository returns them; nothing here sorts them.
            var top = rows.FirstOrDefault();
            decimal top5 = 0m;
            foreach (var r in rows.Take(5)) top5 += r.Dette;
            // Example: a top-5 sum of 350 out of 400 gives 87.5, shown with at most one decimal.
            var concentration = total > 0 ? (double)(top5 / total) * 100.0 : 0;
            var moyenne = rows.Count > 0 ? total / rows.Count : 0m;

            // Bound properties are assigned through the dispatcher so change notifications reach
            // the UI on its own thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Rows = rows;
                Pie = pie;
                TotalDettesStr = $"{total:N2}";
                NbDebiteurs = rows.Count;
                PlusGrosDebiteur = top?.Fournisseur ?? "—";
                PlusGrosMontantStr = $"{top?.Dette ?? 0m:N2}";
                DetteMoyenneStr = $"{moyenne:N2}";
                ConcentrationTop5Str = $"{concentration:0.#} %";
            });

            Synthese.Publier(() => DettesFournisseursSynthese.Construire(rows),
                $"Instantané du {DateTime.Now:dd/MM/yyyy HH:mm}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The method is async void to match the Prism interface. It loads only when no rows are held,
    /// so returning to the tab keeps the earlier figures until Refresh.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (Rows == null || Rows.Count == 0)
            await LoadAsync();
    }

    /// <summary>
    /// Returning true makes Prism reuse this same instance for every navigation to the view.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Dettes fournisseurs",
        Icon1Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar2.png",
        ToolTip = "Ouvre l'état des dettes fournisseurs en chiffres et en graphique"
    };

    private static async Task AppCommandAction()
    {
        // Navigation runs on the UI thread and targets the region named TabRegion, using the
        // view's type name as the navigation key.
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(DettesFournisseursView)));
    }
}
