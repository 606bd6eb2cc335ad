using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace DalvoNo.Modules.Statistiques.Benefice;

/// <summary>
/// ViewModel du rapport <b>Bénéfice mensuel</b> — CA, achat, majorations CHIFA
/// et bénéfice net, mois par mois pour l'année choisie.
/// </summary>
[SecureResource("Benefice")]
public class BeneficeViewModel : BindableBase, INavigationAware
{
    private readonly BeneficeRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;
    private int _annee;
    private List<BeneficeMois> _lignes = new();
    private BeneficeMois _total = new() { IsTotal = true, Mois = "TOTAL" };
    private bool _isLoading;
    private bool _reloadPending;

    public BeneficeViewModel(BeneficeRepository repository, IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;
        // Années proposées : au plus 6, bornées à l'historique de l'officine.
        int premiereAnnee = 6;
        if (FormuleOfficine.DatePlancherBi() is { } plancher)
            premiereAnnee = System.Math.Min(6, System.Math.Max(1, System.DateTime.Today.Year - plancher.Year + 1));
        var courant = System.DateTime.Today.Year;
        AnneesDisponibles = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(0, premiereAnnee).Select(i => courant - i));
        _annee = courant; // démarre sur l'année en cours

        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);
    }

    public List<int> AnneesDisponibles { get; }

    public int Annee
    {
        get => _annee;
        // Changing the year starts a reload without awaiting it, and PeriodeLabel is refreshed
        // with it.
        set { if (SetProperty(ref _annee, value)) { RaisePropertyChanged(nameof(PeriodeLabel)); _ = LoadAsync(); } }
    }
    public string PeriodeLabel => $"Année {Annee}";
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public DelegateCommand RefreshCommand { get; }

    public List<BeneficeMois> Lignes { get => _lignes; set => SetProperty(ref _lignes, value); }
    public BeneficeMois Total { get => _total; set => SetProperty(ref _total, value); }

    /// <summary>Synthèse de section — bénéfice net de l'année.</summary>
    public Synthese.SyntheseViewModel Synthese { get; } = new("Bénéfice mensuel");

    private async Task LoadAsync()
    {
        // Annee's setter, the command and navigation can all start a load. A second call while one
        // is running returns at once and a reload follows when the running one ends.
        if (IsLoading) { _reloadPending = true; return; } // garde anti-réentrance
        IsLoading = true;
        try
        {
            // Rafraîchissement à la demande avant lecture.
            await _refresher.RefreshNowAsync();
            List<BeneficeMois> data;
            // A failing query leaves an empty list. The screen then shows no months and a zero
            // total instead of an error.
            try { data = await _repo.GetBeneficeMensuelAsync(Annee); }
            catch { data = new List<BeneficeMois>(); }

            // If the repository returns no total row, an empty total labelled with the year is
            // used so the binding never receives null.
            var total = data.FirstOrDefault(d => d.IsTotal) ?? new BeneficeMois { IsTotal = true, Mois = $"TOTAL {Annee}" };
            var mois = data.Where(d => !d.IsTotal).ToList();

            // Mois antérieurs au plancher écartés ; le total n'est recalculé
            // que si un mois a été retiré.
            if (FormuleOfficine.DatePlancherBi() is { } plancher)
            {
                var moisPlancher = new System.DateTime(plancher.Year, plancher.Month, 1);
                // Months are compared at first-of-month granularity, so a month that contains the
                // floor date is kept. MoisNum is clamped to 1–12 so an out-of-range value cannot
                // make the DateTime constructor throw.
                if (mois.RemoveAll(m => new System.DateTime(m.Annee, System.Math.Clamp(m.MoisNum, 1, 12), 1) < moisPlancher) > 0)
                {
                    // Majoration is summed like the other figures, so a recalculated total carries
                    // only the months still shown and stays consistent with the remaining rows.
                    total = new BeneficeMois
                    {
                        IsTotal = true, Mois = total.Mois, Annee = total.Annee,
                        CaGlobal = mois.Sum(m => m.CaGlobal),
                        Achat = mois.Sum(m => m.Achat),
                        Majoration = mois.Sum(m => m.Majoration),
                    };
                }
            }

            // Barres : largeur relative au max (CA global et bénéfice net).
            double caMax = mois.Count > 0 ? (double)mois.Max(m => m.CaGlobal) : 0;
            // Negative profits are floored at 0, so a month with a loss gets a zero-width bar and
            // does not lower the scale. If every month is zero or a loss, beneMax is 0 and all
            // bars are 0.
            double beneMax = mois.Count > 0 ? (double)mois.Max(m => decimal.Max(m.BenefTotal, 0)) : 0;
            foreach (var m in mois)
            {
                // Bar widths are scaled to 380 at the maximum. For example, a CA of 50 000 against
                // a maximum of 200 000 gives 95.
                m.CaBarWidth = caMax > 0 ? (double)m.CaGlobal / caMax * 380.0 : 0;
                m.BenefTotalBarWidth = beneMax > 0 ? (double)decimal.Max(m.BenefTotal, 0) / beneMax * 380.0 : 0;
            }

            // The continuations after the awaits may not run on the UI thread, so the bound
            // collections are replaced through the dispatcher.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Total = total;
                Lignes = mois;
            });

            // Publication de la synthèse.
            var annee = Annee;
            Synthese.Publier(() => BeneficeSynthese.Construire(mois, total, annee, System.DateTime.Today), PeriodeLabel);
        }
        finally
        {
            IsLoading = false;
            if (_reloadPending) { _reloadPending = false; _ = LoadAsync(); }
        }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Only the first visit, or a visit after an empty result, triggers a load. Later visits
        // keep the rows already shown.
        if (Lignes == null || Lignes.Count == 0) await LoadAsync();
    }
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    /// <summary>Action d'ouverture : navigue sur la région partagée du shell.</summary>
    private static async Task AppCommandAction() =>
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "BeneficeView"));

    /// <summary>Commande d'ouverture du rapport, avec son libellé, ses icônes et son info-bulle.</summary>
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Bénéfice",
        Icon1Path = "pack://application:,,,/Ressources/Icons/BeneficeSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/BeneficeSidebar2.png",
        ToolTip = "Ouvre le rapport mensuel de bénéfice (CA, achat, majoration CHIFA)"
    };
}
