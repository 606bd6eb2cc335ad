/*
 * Drives the balance tab: it keeps the period Du–Au, loads balance lines and totals, shows them,
 * publishes a plain-language synthesis and exports the lines to CSV. Each load goes through
 * LoadAsync, which asks the analytics refresher to refresh, queries the repository, sets Lignes
 * and Totaux on the UI thread, and hands the same data to GrandLivreSynthese through Synthese.
 * IsLoading stops overlapping loads, and _reloadPending queues one more load when a period button
 * is pressed mid-load. The static AppCommand opens the tab through the main region manager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Export;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.GrandLivre;

[SecureResource("StatistiquesBalance")]
public class GrandLivreViewModel : BindableBase, INavigationAware
{
    private readonly GrandLivreRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;

    /// <summary>Synthese du cadre comptable : les equilibres de la balance.</summary>
    public SyntheseViewModel Synthese { get; } = new("Balance (SCF)");

    public GrandLivreViewModel(GrandLivreRepository repository, IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;

        // The default period runs from 1 January of the current year to today.
        var today = DateTime.Today;
        _du = new DateTime(today.Year, 1, 1);
        _au = today;

        // Refresh is disabled while loading; ObservesProperty re-evaluates CanExecute whenever
        // IsLoading changes.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);
        CeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        CetteAnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
        ExporterCommand = new DelegateCommand(Exporter);
    }

    private DateTime? _du, _au;
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }

    /// <summary>Libelle de la periode, repris par la synthese.</summary>
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand CeMoisCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }
    public DelegateCommand ExporterCommand { get; }

    private List<LigneBalance> _lignes = new();
    private BalanceTotaux _totaux = new();
    public List<LigneBalance> Lignes { get => _lignes; set => SetProperty(ref _lignes, value); }
    public BalanceTotaux Totaux { get => _totaux; set => SetProperty(ref _totaux, value); }


    /// <summary>
    /// Set when a period button fires during a load, so that the new range is reloaded after the
    /// current load instead of being dropped by LoadAsync's early return.
    /// </summary>
    private bool _reloadPending;

    private async Task SetRangeAsync(DateTime du, DateTime au) { Du = du; Au = au; _reloadPending |= IsLoading; await LoadAsync(); }

    private async Task LoadAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            await _refresher.RefreshNowAsync();

            // Du goes through FormuleOfficine.ClampDuBi before use, so the queried start can
            // differ from the one the user entered.
            Du = FormuleOfficine.ClampDuBi(Du);
            (List<LigneBalance> l, BalanceTotaux t) res;
            // A null bound falls back to today.
            var duDate = Du?.Date ?? DateTime.Today;
            var auDate = Au?.Date ?? DateTime.Today;
            int duKey = GrandLivreRepository.DateKey(duDate);
            int auKey = GrandLivreRepository.DateKey(auDate);
            // DateTime Unspecified -> timestamp sans fuseau cote serveur.
            DateTime du2  = DateTime.SpecifyKind(duDate, DateTimeKind.Unspecified);
            // The timestamp end is midnight at the start of the day after Au, while the integer
            // keys use Au itself.
            DateTime auEx = DateTime.SpecifyKind(auDate.AddDays(1), DateTimeKind.Unspecified);
            // If the repository throws, the result is an empty list with zero totals, so the view
            // and the synthesis show an empty balance.
            try { res = await _repo.GetBalanceAsync(duKey, auKey, du2, auEx); }
            catch { res = (new List<LigneBalance>(), new BalanceTotaux()); }

            // The bound properties are assigned on the UI dispatcher thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() => { Lignes = res.l; Totaux = res.t; });

            var (lignesChargees, totauxCharges) = (res.l, res.t);
            // The lambda uses the same lines and totals that were just displayed, together with
            // the inclusive dates.
            Synthese.Publier(() => GrandLivreSynthese.Construire(lignesChargees, totauxCharges, duDate, auDate), PeriodeLabel);
        }
        finally
        {
            IsLoading = false;
        }
        // The queued reload runs only after IsLoading is cleared; earlier, LoadAsync would return
        // at once.
        if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loads on first display, or again when the last load gave no line; otherwise the balance
        // already shown is kept.
        if (Lignes == null || Lignes.Count == 0)
            await LoadAsync();
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Balance (SCF)",
        Icon1Path = "pack://application:,,,/Ressources/Icons/GrandLivreSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/GrandLivreSidebar2.png",
        ToolTip = "Ouvre la balance comptable mappée sur le plan de comptes SCF"
    };

    /// <summary>
    /// Navigation is requested on the UI dispatcher.
    /// </summary>
    private static async Task AppCommandAction() => await Application.Current.Dispatcher.InvokeAsync(() =>
    {
        PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(GrandLivreView));
    });

    private void Exporter()
    {
        // The suggested file name carries both bounds in the yyyyMMdd format.
        var path = ReportExporter.ChoisirFichier($"balance-scf-{Du:yyyyMMdd}-{Au:yyyyMMdd}.csv");
        if (path is null) return;
        // Exports the Lignes currently shown, without a new query. Amounts use two decimals and
        // the current culture's decimal separator.
        ReportExporter.ExportCsv(path,
            new[] { "Compte", "Libellé", "Débit", "Crédit", "Solde", "Sens" },
            Lignes,
            l => new[] { l.Compte, l.Libelle,
                         l.Debit.ToString("0.00", CultureInfo.CurrentCulture),
                         l.Credit.ToString("0.00", CultureInfo.CurrentCulture),
                         l.Solde.ToString("0.00", CultureInfo.CurrentCulture), l.SensStr },
            $"Balance SCF du {Du:dd/MM/yyyy} au {Au:dd/MM/yyyy} — à rapprocher de la comptabilité générale");
    }
}
