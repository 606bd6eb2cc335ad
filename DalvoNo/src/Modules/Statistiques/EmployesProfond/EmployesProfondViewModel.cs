/*
 * Loads five team-wide analyses for one date range and publishes a plain-language summary of them.
 * The five are sales per employee and category, hourly productivity, cross-sell, profit per
 * employee and near-expiry sales per employee. LoadAsync runs the analytics refresh, starts all
 * repository queries together with an empty fallback for each, and assigns the lists on the UI
 * dispatcher. The period commands set Du and Au and then load. A request made during a load sets
 * _reloadPending and is served by one further load once the current one ends. Navigation loads
 * only while the matrix is empty.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.EmployesProfond
{
    /// <summary>
    /// Analyse profonde de l'équipe : qui fait quoi (matrice), à quelle
    /// heure l'officine marche le mieux (productivité horaire) et qui
    /// vend le plus par bon (cross-sell).
    ///
    /// Volontairement une seule <c>[SecureResource("StatistiquesEmployes")]</c> :
    /// le module Statistiques entier est réservé au gérant, donc ces trois
    /// onglets ne sont jamais visibles à un comptoiriste.
    /// </summary>
    [SecureResource("StatistiquesEmployes")]
    public class EmployesProfondViewModel : BindableBase, INavigationAware
    {
        private readonly EmployesProfondRepository _repo;
        /// <summary>
        /// Run at the start of every load so the queries read refreshed statistics.
        /// </summary>
        private readonly IAnalyticsOnDemandRefresher _refresher;

        public SyntheseViewModel Synthese { get; } = new SyntheseViewModel("Analyse équipe");

        // === App command ===
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => { await AppCommandAction(); })
        {
            Caption = "Analyse équipe",
            Icon1Path = "pack://application:,,,/Ressources/Icons/EmployesProfondSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/EmployesProfondSidebar2.png",
            ToolTip = "Ouvre la matrice employé × catégorie, la productivité horaire et le cross-sell"
        };

        private static async Task AppCommandAction()
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Navigates the shared TabRegion to the view by name, on the UI dispatcher.
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "EmployesProfondView");
            });
        }

        private DateTime? _du;
        private DateTime? _au;
        private List<MatriceEmploye> _matrice = new();
        private List<HeureStat> _horaire = new();
        private List<CrossSellEmploye> _crossSell = new();
        private List<EmployeBarre> _benefice = new();
        private List<ProchePeremptionEmploye> _prochePeremption = new();
        private bool _isLoading;
        /// <summary>
        /// Set when a load is requested while IsLoading is true; read and cleared in LoadAsync's
        /// finally block.
        /// </summary>
        private bool _reloadPending;

        public EmployesProfondViewModel(EmployesProfondRepository repository, IAnalyticsOnDemandRefresher refresher)
        {
            _repo = repository;
            _refresher = refresher;
            var today = DateTime.Today;
            _du = new DateTime(today.Year, 1, 1);
            _au = today;

            RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
                .ObservesProperty(() => IsLoading);
            CeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
            CetteAnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
            // Twelve calendar months counting the current one: the first of this month minus
            // eleven months, up to today.
            DouzeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11), DateTime.Today));
        }

        public DateTime? Du
        {
            get => _du;
            set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
        }
        public DateTime? Au
        {
            get => _au;
            set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
        }

        public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand CeMoisCommand { get; }
        public DelegateCommand CetteAnneeCommand { get; }
        public DelegateCommand DouzeMoisCommand { get; }

        public List<MatriceEmploye> Matrice { get => _matrice; set => SetProperty(ref _matrice, value); }
        public List<HeureStat> Horaire { get => _horaire; set => SetProperty(ref _horaire, value); }
        public List<CrossSellEmploye> CrossSell { get => _crossSell; set => SetProperty(ref _crossSell, value); }
        public List<EmployeBarre> Benefice { get => _benefice; set => SetProperty(ref _benefice, value); }
        public List<ProchePeremptionEmploye> ProchePeremption { get => _prochePeremption; set => SetProperty(ref _prochePeremption, value); }

        private async Task SetRangeAsync(DateTime du, DateTime au)
        {
            Du = du; Au = au;
            await LoadAsync();
        }

        /// <summary>
        /// Loads all five views for the current Du/Au range. A second click or range change during
        /// a load is queued and loaded once the current load ends.
        /// </summary>
        private async Task LoadAsync()
        {
            // Re-entry guard: the request is recorded rather than started, and several requests
            // during one load lead to a single reload.
            if (IsLoading) { _reloadPending = true; return; }
            IsLoading = true;
            try
            {
                // If the refresh throws, the load ends silently with the previous lists left in
                // place; the finally block still clears IsLoading and runs any queued reload.
                try { await _refresher.RefreshNowAsync(); }
                catch { return; }
                // Du is replaced by ClampDuBi before the keys are built; its setter refreshes
                // PeriodeLabel if it changed.
                Du = DalvoNo.Modules.Core.Services.FormuleOfficine.ClampDuBi(Du);
                // Each null bound falls back to today before being turned into the repository's
                // date key.
                var du = EmployesProfondRepository.DateKey((Du ?? DateTime.Today).Date);
                var au = EmployesProfondRepository.DateKey((Au ?? DateTime.Today).Date);

                // Five queries run concurrently; SafeAsync turns each failure into an empty list,
                // so WhenAll does not throw and one failure blanks only its own section.
                var matT = SafeAsync(() => _repo.GetMatriceAsync(du, au), new List<MatriceEmploye>());
                var horT = SafeAsync(() => _repo.GetProductiviteHoraireAsync(du, au), new List<HeureStat>());
                var csT = SafeAsync(() => _repo.GetCrossSellAsync(du, au), new List<CrossSellEmploye>());
                var benefT = SafeAsync(() => _repo.GetBeneficeParEmployeAsync(du, au), new List<EmployeBarre>());
                var procheT = SafeAsync(() => _repo.GetProchePeremptionDetailAsync(du, au), new List<ProchePeremptionEmploye>());
                await Task.WhenAll(matT, horT, csT, benefT, procheT);

                var mat = matT.Result; var hor = horT.Result; var cs = csT.Result; var benef = benefT.Result; var proche = procheT.Result;
                // The five bound lists are replaced together on the dispatcher.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Matrice = mat; Horaire = hor; CrossSell = cs; Benefice = benef; ProchePeremption = proche;
                });

                // Synthèse en langage clair (section "Synthèse" de l'onglet).
                bool margesVisibles;
                // Any failure while resolving the service or checking the "Marges" read permission
                // hides margins in the summary.
                try { margesVisibles = Prism.Ioc.ContainerLocator.Container.Resolve<DalvoNo.Core.Security.Services.ISecurityService>().CanExecute("Marges", "Read"); }
                catch { margesVisibles = false; }
                // The summary is built from the same lists just assigned to the view, with the
                // period label as its title.
                Synthese.Publier(() => EmployesProfondSynthese.Construire(mat, hor, cs, benef, proche, margesVisibles), PeriodeLabel);
            }
            finally
            {
                IsLoading = false;
                // The queued reload is awaited inside finally, so this call completes only after
                // chained reloads finish; IsLoading is cleared first so the guard lets it through.
                if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
            }
        }

        private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
        {
            // Any exception is swallowed and replaced by the caller's fallback.
            try { return await f(); } catch { return fallback; }
        }

        // La matrice ne concerne que des ventes, donc pas de table de dirty-check
        // dédiée : on charge au premier affichage uniquement.
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A matrix that is still empty after a load, for example from a period with no sales
            // or a failed matrix query, triggers a new load on every visit.
            if (Matrice == null || Matrice.Count == 0)
                await LoadAsync();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
    }
}
