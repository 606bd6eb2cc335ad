/*
 * Loads three read-only accounting views for a date range: the G50 VAT declaration with its rate
 * bands, the purchase journal and the stamp register. Each range command writes Du and Au, then
 * calls LoadAsync. LoadAsync refreshes the analytics data, clamps Du, runs the three repository
 * queries in parallel and assigns the results on the UI dispatcher. It then publishes a summary
 * sheet built from those same results. The CSV exports only write out data that is already loaded,
 * and navigation starts a load only when nothing seems loaded yet.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Statistiques.Export;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Comptabilite;

/// <summary>
/// VM du module comptabilité (G50) : déclaration TVA (brouillon DGI), journal des achats (pour déduction TVA) et registre du timbre CNZ.
/// LECTURE seule sur les données métier — ne modifie rien dans BDD. Pas de business logic ici (règles dans le repository / ComptabiliteSynthese).
/// </summary>
[SecureResource("StatistiquesComptabilite")]
public class ComptabiliteViewModel : BindableBase, INavigationAware
{
    private readonly ComptabiliteRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;

    // Période — défaut = mois en cours
    private DateTime? _du;
    private DateTime? _au;
    private bool _isLoading;
    private bool _rechargerApres;

    /// <summary>
    /// Fiche synthèse de l'onglet. Voir <see cref="DalvoNo.Modules.Statistiques.Synthese.SyntheseViewModel"/>.
    /// </summary>
    public SyntheseViewModel Synthese { get; } = new("Comptabilité (G50)");

    /// <summary>
    /// These start as empty objects so bindings never see null before the first load; OnNavigatedTo
    /// treats zero collected, zero deductible and an empty journal as not yet loaded.
    /// </summary>
    private DeclarationTva _tva = new();
    private List<BandeTva> _bandes = new();
    private RegistreTimbre _timbres = new();
    private List<JournalAchatLigne> _journal = new();

    public ComptabiliteViewModel(ComptabiliteRepository repository, IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;
        var today = DateTime.Today;
        _du = new DateTime(today.Year, today.Month, 1);
        _au = today;

        // ObservesProperty re-evaluates CanExecute whenever IsLoading changes, so the refresh
        // button is disabled during a load.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);
        // DateTime.Today is read each time the command runs, not when the view model is built.
        CeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        MoisPrecedentCommand = new DelegateCommand(async () =>
        {
            // If today falls in March, first is 1 March, so the range becomes 1 February to 1
            // March minus one day, which gives the correct last day whatever the month length.
            var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var firstPrev = first.AddMonths(-1);
            await SetRangeAsync(firstPrev, first.AddDays(-1));
        });
        CetteAnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));

        ExporterJournalCommand = new DelegateCommand(ExporterJournal);
        ExporterTvaCommand = new DelegateCommand(ExporterTva);
    }

    public DelegateCommand ExporterJournalCommand { get; }
    public DelegateCommand ExporterTvaCommand { get; }

    /// <summary>
    /// PeriodeLabel is raised only when SetProperty reports a real change.
    /// </summary>
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand CeMoisCommand { get; }
    public DelegateCommand MoisPrecedentCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }

    public DeclarationTva Tva { get => _tva; set => SetProperty(ref _tva, value); }
    public List<BandeTva> Bandes { get => _bandes; set => SetProperty(ref _bandes, value); }
    public RegistreTimbre Timbres { get => _timbres; set => SetProperty(ref _timbres, value); }
    public List<JournalAchatLigne> Journal { get => _journal; set => SetProperty(ref _journal, value); }

    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        // Du and Au must be set before LoadAsync, because LoadAsync reads the range from these
        // properties.
        Du = du;
        Au = au;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Re-entry guard: CeMois, MoisPrecedent, CetteAnnee and OnNavigatedTo do not check
        // IsLoading, so a second call while a load runs is recorded here and the load is run again
        // with the current range once the in-flight one ends.
        if (IsLoading) { _rechargerApres = true; return; }
        _rechargerApres = false;
        IsLoading = true;
        try
        {
            // The analytics data is refreshed before querying so the repository reads current
            // data; the default token means this step cannot be cancelled.
            await _refresher.RefreshNowAsync(default);

            // Borne BI de la formule.
            Du = FormuleOfficine.ClampDuBi(Du);

            // A null bound falls back to today, and .Date drops the time part; Du was clamped and
            // written back just above, so the screen shows the bound actually used.
            var du = (Du ?? DateTime.Today).Date;
            var au = (Au ?? DateTime.Today).Date;
            // The VAT and journal queries take integer date keys with both ends passed as given,
            // while the stamp query takes an exclusive end.
            int duKey = ComptabiliteRepository.DateKey(du);
            int auKey = ComptabiliteRepository.DateKey(au);
            var duUtc = DateTime.SpecifyKind(du, DateTimeKind.Unspecified);
            // For an end day D, the exclusive end is midnight of D+1, so the whole of day D is
            // included.
            var auUtcExclusive = DateTime.SpecifyKind(au.AddDays(1), DateTimeKind.Unspecified);

            // The three queries run in parallel; a failure in any of them fails the whole load.
            var tvaT = _repo.GetDeclarationTvaAsync(duKey, auKey);
            var journalT = _repo.GetJournalAchatsAsync(duKey, auKey);
            var timbresT = _repo.GetRegistreTimbresAsync(duUtc, auUtcExclusive);
            await Task.WhenAll(tvaT, journalT, timbresT);

            // Reading Result does not block here because WhenAll has already completed all three
            // tasks.
            var (entete, bandes) = tvaT.Result;
            var journal = journalT.Result;
            var timbres = timbresT.Result;

            // All four properties are set inside one dispatcher call, so property-changed events
            // are raised on the UI thread whatever thread the continuation runs on.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Tva = entete;
                Bandes = bandes;
                Journal = journal;
                Timbres = timbres;
            });

            // The builder uses the local results rather than the properties, with DateTime.Today
            // passed as the reference day.
            Synthese.Publier(() => ComptabiliteSynthese.Construire(entete, bandes, timbres, journal, du, au, DateTime.Today), PeriodeLabel);
        }
        catch (Exception ex)
        {
            // On failure, all four collections are reset so the screen never mixes data from two
            // periods.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Tva = new DeclarationTva();
                Bandes = new List<BandeTva>();
                Journal = new List<JournalAchatLigne>();
                Timbres = new RegistreTimbre();
                System.Windows.MessageBox.Show($"Chargement de la comptabilité impossible : {ex.Message}",
                    "Comptabilité (G50)", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            });
        }
        finally { IsLoading = false; }
        // This check runs after finally has cleared IsLoading, so the recursive call passes the
        // guard and reloads with the latest range.
        if (_rechargerApres) await LoadAsync();
    }

    // ── Exports CSV ───────────────
    private void ExporterJournal()
    {
        // A null Du or Au leaves its part of the file name empty.
        var file = ChoisirFichier($"journal-achats-{Du:yyyyMMdd}-{Au:yyyyMMdd}.csv");
        if (file is null) return;
        // The rows come from the Journal currently loaded; nothing is queried again for the
        // export.
        ReportExporter.ExportCsv(file,
            new[] { "Date", "Type", "Fournisseur", "NIF", "HT", "TVA", "TTC" },
            Journal, l => new[] { l.Date, l.TypeStr, l.Fournisseur, l.Nif, F(l.Ht), F(l.Tva), F(l.Ttc) },
            $"Journal des achats du {Du:dd/MM/yyyy} au {Au:dd/MM/yyyy}");
    }

    private void ExporterTva()
    {
        var file = ChoisirFichier($"declaration-tva-g50-{Du:yyyyMMdd}-{Au:yyyyMMdd}.csv");
        if (file is null) return;
        // Only the bands go into rows; the collected, deductible and net totals appear in the
        // title line.
        ReportExporter.ExportCsv(file,
            new[] { "Nature", "Taux", "Base HT", "TVA" },
            Bandes, b => new[] { b.Libelle, b.TauxStr, F(b.BaseHt), F(b.Tva) },
            $"Déclaration TVA G50 — collectée {Tva.Collectee:0.00} / déductible {Tva.Deductible:0.00} / nette {Tva.Nette:0.00} ({Tva.SensStr})");
    }

    /// <summary>
    /// Values use two fixed decimals and the current culture's decimal separator.
    /// </summary>
    private static string F(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Returns null when the formula does not allow CSV export or when the user cancels the dialog.
    /// </summary>
    private static string? ChoisirFichier(string nomDefaut)
    {
        if (!FormuleOfficine.ExportAutoriseAvecMessage("csv")) return null;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = nomDefaut,
            Filter = "Fichier CSV (*.csv)|*.csv",
            DefaultExt = ".csv", AddExtension = true,
        };
        // ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    //INavigationAware
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // A period that is really empty also matches this test, so it is loaded again on every
        // visit.
        if (Tva is null || (Tva.Collectee == 0m && Tva.Deductible == 0m && Journal.Count == 0))
            await LoadAsync();
    }
    /// <summary>
    /// Returning true makes the region reuse this instance, so the range and data are kept between
    /// visits.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Comptabilité (G50)",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ComptabiliteSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ComptabiliteSidebar2.png",
        ToolTip = "Ouvre la déclaration TVA G50, le journal des achats et le registre du timbre"
    };

    private static async Task AppCommandAction()
    {
        // Navigation goes through the UI dispatcher, using the shared static RegionManager to open
        // ComptabiliteView in TabRegion.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            DalvoNo.Modules.Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ComptabiliteView"));
    }
}
