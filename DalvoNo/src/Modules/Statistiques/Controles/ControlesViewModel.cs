/*
 * Drives the controls tab. A load first asks the refresher to bring the statistics up to date,
 * then reads anomalies and completeness concurrently. It publishes both to bindable properties on
 * the UI dispatcher and rebuilds the synthesis from the same values. A separate confirmed command
 * runs a full rebuild through the refresher, then reloads. The IsLoading and RecalculEnCours flags
 * prevent overlapping runs and disable the matching buttons. The static AppCommand opens this tab
 * from the sidebar.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Controles;

/// <summary>
/// Onglet « Contrôles & alertes » : anomalies détectées et complétude des données statistiques.
/// </summary>
[SecureResource("StatistiquesControles")]
public class ControlesViewModel : BindableBase, INavigationAware
{
    private readonly ControlesRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;

    /// <summary>Synthèse interprétative en tête de l'onglet Contrôles & alertes.</summary>
    public SyntheseViewModel Synthese { get; } = new("Contrôles & alertes");

    private bool _recalculEnCours;
    private bool _isLoading;
    private System.Collections.Generic.List<Anomalie> _anomalies = new();
    private Completude _completude = new();
    private bool _aucuneAnomalie;

    public ControlesViewModel(ControlesRepository repository,
                              IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;
        // ObservesProperty re-evaluates CanExecute whenever the flag changes, so each button stays
        // disabled while its own operation runs.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(),
            () => !IsLoading).ObservesProperty(() => IsLoading);
        RecalculerToutCommand = new DelegateCommand(async () => await RecalculerToutAsync(),
            () => !RecalculEnCours).ObservesProperty(() => RecalculEnCours);
    }

    /// <summary>Vrai pendant un recalcul complet : le bouton « Tout recalculer » est alors désactivé.</summary>
    public bool RecalculEnCours
    {
        get => _recalculEnCours;
        set => SetProperty(ref _recalculEnCours, value);
    }

    public DelegateCommand RecalculerToutCommand { get; }

    /// <summary>
    /// Reconstruit toutes les tables de statistiques depuis les tables sources.
    ///
    /// Confirmation obligatoire avant le lancement : l'opération peut durer plusieurs minutes
    /// et ne doit pas partir sur un clic fortuit.
    /// </summary>
    private async Task RecalculerToutAsync()
    {
        var reponse = MessageBox.Show(
            "Reconstruire toutes les statistiques à partir des ventes et des entrées ?" +
            Environment.NewLine + Environment.NewLine +
            "Le calcul de nuit le fait automatiquement ; ce bouton le lance tout de suite." +
            " Selon le volume de l'officine, il peut durer plusieurs minutes : les écrans" +
            " de statistiques restent consultables, et leurs chiffres se mettent à jour" +
            " pendant l'opération. La progression s'affiche dans la barre d'état.",
            "Tout recalculer", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes leaves before the flag is set or the timer starts.
        if (reponse != MessageBoxResult.Yes) return;

        RecalculEnCours = true;
        var chrono = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The rebuild runs on a pool thread. A false result means the refresher did not start
            // it because a full rebuild was already running.
            var execute = await Task.Run(() => _refresher.RecalculerToutAsync());
            if (!execute)
            {
                MessageBox.Show("Un recalcul complet est déjà en cours.",
                    "Tout recalculer", MessageBoxButton.OK, MessageBoxImage.Information);
                // Returning inside try still runs the finally block, so the button is re-enabled;
                // the reload and the timing message are skipped.
                return;
            }
        }
        finally
        {
            // Resetting the flag here re-enables the button even when the rebuild throws.
            RecalculEnCours = false;
        }

        // Les contrôles se relisent aussitôt, sans attendre le rafraîchissement automatique.
        await LoadAsync();
        // The stopwatch started before the rebuild and is read after the reload, so the reported
        // time includes both.
        MessageBox.Show($"Statistiques recalculées en {chrono.Elapsed:mm\\:ss}.",
            "Tout recalculer", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public DelegateCommand RefreshCommand { get; }

    public System.Collections.Generic.List<Anomalie> Anomalies
    {
        get => _anomalies;
        set => SetProperty(ref _anomalies, value);
    }

    public Completude Completude
    {
        get => _completude;
        set => SetProperty(ref _completude, value);
    }

    /// <summary>Définitions en clair des sigles affichés.</summary>
    public System.Collections.Generic.IReadOnlyList<GlossaireKpi> Glossaire => Controles.Glossaire.Items;

    /// <summary>Vrai quand aucune anomalie n'a été détectée.</summary>
    public bool AucuneAnomalie { get => _aucuneAnomalie; set => SetProperty(ref _aucuneAnomalie, value); }

    private async Task LoadAsync()
    {
        // This guard stops re-entry, since both navigation and the refresh command call this
        // method.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            // Rafraîchit les statistiques, puis lit anomalies et complétude en parallèle.
            await _refresher.RefreshNowAsync();

            // Both reads start before either is awaited, so they run concurrently, each on its own
            // context from the factory. SafeAsync swallows any failure and substitutes an empty
            // result, so one failed read does not block the other.
            var anoT   = SafeAsync(() => _repo.GetAnomaliesAsync(),   new System.Collections.Generic.List<Anomalie>());
            var compT  = SafeAsync(() => _repo.GetCompletudeAsync(),  new Completude());
            await Task.WhenAll(anoT, compT);

            // WhenAll has completed, so Result returns at once without blocking.
            var ano  = anoT.Result;
            var comp = compT.Result;

            Application.Current.Dispatcher.Invoke(() =>
            {
                Anomalies       = ano;
                Completude      = comp;
                AucuneAnomalie  = ano.Count == 0;
            });

            // The synthesis is built from the same values just published, with today's date for
            // the staleness check.
            Synthese.Publier(() => ControlesSynthese.Construire(ano, comp, DateTime.Today),
                             $"Contrôles du {DateTime.Today:dd/MM/yyyy}");
        }
        finally
        {
            // The flag is cleared even when the refresher or publishing throws.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Catches every exception, cancellation included, and returns the fallback instead.
    /// </summary>
    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); }
        catch { return fallback; }
    }

    /// <summary>
    /// This reloads only on the first visit, or when the last load found neither anomalies nor sale
    /// days. Otherwise the previous results are kept until Refresh is used.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (Completude is null || (Anomalies.Count == 0 && Completude.NbJoursAvecVentes == 0))
            await LoadAsync();
    }

    /// <summary>
    /// Returning true lets the navigation reuse this existing instance.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    // AppCommand.
    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Navigation goes through the shared region manager, on the UI dispatcher, into the
            // tab region.
            DalvoNo.Modules.Principal.PrincipalViewModel.RegionManager.RequestNavigate(
                "TabRegion", nameof(ControlesView));
        });
    }

    public static DalvoNo.Core.Base.AppCommand AppCommand { get; set; } =
        new DalvoNo.Core.Base.AppCommand(async () => await AppCommandAction())
        {
            Caption = "Contrôles & alertes",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ControlesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ControlesSidebar2.png",
            ToolTip = "Ouvre les anomalies détectées et la complétude des données statistiques"
        };
}
