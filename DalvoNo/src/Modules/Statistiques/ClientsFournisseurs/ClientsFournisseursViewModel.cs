/*
 * Backs the clients and suppliers page. LoadAsync runs on first navigation or on the refresh
 * command. It first forces an analytics refresh and stops with a message box if that fails. It
 * then reads the totals, the top 30 clients, the top 30 suppliers and 50 due dates in parallel,
 * each falling back to an empty value on error. The results are assigned on the UI dispatcher and
 * a plain-language summary is published. IsLoading both blocks concurrent loads and disables the
 * refresh command.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Statistiques.Export;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Statistiques.ClientsFournisseurs;

[SecureResource("StatistiquesClientsFournisseurs")]
public class ClientsFournisseursViewModel : Prism.Mvvm.BindableBase, INavigationAware
{
    private readonly ClientsFournisseursRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;
    public SyntheseViewModel Synthese { get; } = new("Clients & Fournisseurs");

    public ClientsFournisseursViewModel(ClientsFournisseursRepository repository, IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;
        // The refresh command can run only while IsLoading is false. ObservesProperty re-evaluates
        // that condition each time IsLoading changes, so the button greys out during a load.
        RefreshCommand = new Prism.Commands.DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);
        ExporterEcheancierCommand = new Prism.Commands.DelegateCommand(ExporterEcheancier);
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public Prism.Commands.DelegateCommand RefreshCommand { get; }
    public Prism.Commands.DelegateCommand ExporterEcheancierCommand { get; }

    private void ExporterEcheancier()
    {
        // The suggested file name embeds today's date as yyyyMMdd. A null path returns without
        // writing anything.
        var chemin = ReportExporter.ChoisirFichier($"echeancier-fournisseurs-{DateTime.Today:yyyyMMdd}.csv");
        if (chemin == null) return;
        // Exports whatever Echeances currently holds, so the export reflects the last completed
        // load. The balance is written with two decimals in the current culture, so the decimal
        // separator follows the user's settings.
        ReportExporter.ExportCsv(chemin,
            new[] { "Fournisseur", "Échéance", "Retard (j)", "Solde" }, Echeances,
            e => new[] { e.Nom, e.EcheanceStr, e.JoursRetard.ToString(), e.Solde.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) },
            $"Échéancier fournisseurs au {DateTime.Today:dd/MM/yyyy}");
    }

    private ClientsFournisseursKpis _kpis = new();
    public ClientsFournisseursKpis Kpis { get => _kpis; set => SetProperty(ref _kpis, value); }

    private List<CompteSolde> _clients = new();
    public List<CompteSolde> Clients { get => _clients; set => SetProperty(ref _clients, value); }

    private List<CompteSolde> _fournisseurs = new();
    public List<CompteSolde> Fournisseurs { get => _fournisseurs; set => SetProperty(ref _fournisseurs, value); }

    private List<EcheanceFournisseur> _echeances = new();
    public List<EcheanceFournisseur> Echeances { get => _echeances; set => SetProperty(ref _echeances, value); }

    private async Task LoadAsync()
    {
        // A call made while a load is running is simply dropped, not queued.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            // Jamais de données de dettes affichées depuis une copie qui ne reflète plus la base.
            try { await _refresher.RefreshNowAsync(); }
            catch (Exception ex)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.MessageBox.Show(ex.Message, "Clients & Fournisseurs"));
                // Returning inside the try still runs the finally block, so IsLoading is reset
                // even when the refresh fails.
                return;
            }

            // Each query is wrapped so that one failing query yields an empty value while the
            // other three still display. The four tasks start immediately and run concurrently.
            var kpisT  = SafeAsync(() => _repo.GetKpisAsync(), new ClientsFournisseursKpis());
            var cliT   = SafeAsync(() => _repo.GetTopClientsAsync(30), new List<CompteSolde>());
            var fourT  = SafeAsync(() => _repo.GetTopFournisseursAsync(30), new List<CompteSolde>());
            var echT   = SafeAsync(() => _repo.GetEcheancesAsync(50), new List<EcheanceFournisseur>());
            await Task.WhenAll(kpisT, cliT, fourT, echT);

            // Reading Result after WhenAll does not block, because every task has already
            // completed. SafeAsync also guarantees that none of them faulted.
            var kpis = kpisT.Result; var cli = cliT.Result; var four = fourT.Result; var ech = echT.Result;
            // Bound properties are assigned through the dispatcher because the code after the
            // awaits is not guaranteed to run on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Kpis = kpis; Clients = cli; Fournisseurs = four; Echeances = ech;
            });
            // The date is captured once so the summary calculation and its caption use the same
            // day.
            var aujourdhui = DateTime.Today;
            Synthese.Publier(() => ClientsFournisseursSynthese.Construire(kpis, cli, four, ech, aujourdhui),
                $"Instantané au {aujourdhui:dd/MM/yyyy}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        // Swallows every exception from the delegate, including one thrown before its task is
        // returned, and substitutes the fallback.
        try { return await f(); } catch { return fallback; }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Reloads only while the totals show no debtors and no creditors. That covers the default
        // empty totals on first visit and a previous load that found nothing. Otherwise the data
        // already on screen is kept.
        if (Kpis == null || (Kpis.NbDebiteurs == 0 && Kpis.NbCrediteurs == 0))
            await LoadAsync();
    }

    /// <summary>
    /// Always true, so navigating to this view reuses the same view model instance.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    private static async Task AppCommandAction()
    {
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate(RegionNames.TabRegion, nameof(ClientsFournisseursView))
        );
    }

    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Clients & Fournisseurs",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ClientsFournisseursSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ClientsFournisseursSidebar2.png",
        ToolTip = "Ouvre les créances clients, dettes fournisseurs et l'échéancier"
    };
}
