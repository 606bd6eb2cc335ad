/*
 * Backs the monthly comparison tab. Changing the month or the number of years starts LoadAsync. It
 * refreshes analytics and reads the per-year figures for the month. It then scales the bar widths,
 * computes the summary, and fetches suppliers, pending instances and free units sold. Everything
 * is assigned on the UI thread before the conclusions are published, with margins shown depending
 * on a permission check. A load requested while one is running is deferred and rerun once the
 * current one finishes. The oldest year that can be viewed is fixed in the constructor from the BI
 * floor date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using Prism.Commands;
using Prism.Ioc;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Statistiques.Services;
using Prism.Mvvm;
using Prism.Regions;

namespace DalvoNo.Modules.Statistiques.ComparaisonMois
{
    [SecureResource("StatistiquesComparaisonMois")]
    public class ComparaisonMoisViewModel : BindableBase, INavigationAware
    {
        private readonly ComparaisonMoisRepository _repo;
        private readonly IAnalyticsOnDemandRefresher _refresher;

        // Première année consultable, bornée par le plafond du flux BI.
        private readonly int _plancherAnnee;

        /// <summary>Mois comparés d'une année sur l'autre.</summary>
        public List<MoisItem> Mois { get; }

        /// <summary>Profondeurs de comparaison proposées dans la liste.</summary>
        public List<int> ProfondeursDisponibles { get; }

        private int _moisSelectionne;
        public int MoisSelectionne
        {
            get => _moisSelectionne;
            set
            {
                // SetProperty returns true only on a real change, so picking the same month again
                // does not reload. The load is deliberately not awaited.
                if (SetProperty(ref _moisSelectionne, value))
                {
                    RaisePropertyChanged(nameof(TitreComparaison));
                    _ = LoadAsync();
                }
            }
        }

        private int _nbAnnees;
        public int NbAnnees
        {
            get => _nbAnnees;
            set
            {
                if (SetProperty(ref _nbAnnees, value))
                {
                    RaisePropertyChanged(nameof(TitreComparaison));
                    _ = LoadAsync();
                }
            }
        }

        /// <summary>
        /// The clamp keeps the name lookup in range for any value outside 1 to 12.
        /// </summary>
        public string TitreComparaison =>
            $"{ComparaisonMoisRepository.MoisFr[Math.Clamp(MoisSelectionne, 1, 12) - 1]} — {NbAnnees} dernières années";

        private bool _isLoading = false;
        /// <summary>
        /// Set when a load is requested during another load. The finally block of LoadAsync
        /// consumes it.
        /// </summary>
        private bool _rechargementDemande;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public DelegateCommand RefreshCommand { get; }

        public ComparaisonMoisViewModel(ComparaisonMoisRepository repository, IAnalyticsOnDemandRefresher refresher)
        {
            _repo = repository;
            _refresher = refresher;
            Mois = Enumerable.Range(1, 12).Select(m => new MoisItem
            {
                Numero = m,
                Nom = ComparaisonMoisRepository.MoisFr[m - 1]
            }).ToList();

            int anneeMax = DateTime.Today.Year;
            int moisDispo = 6;
            var datePlancher = FormuleOfficine.DatePlancherBi();
            if (datePlancher is { } d0)
                moisDispo = Math.Min(6, Math.Max(1, anneeMax - d0.Year + 1));
            // The count is kept between 1 and 6 years. For example, a floor date two years before
            // the current year Y gives 3, so the oldest year is Y−2. Without a floor date it is 6,
            // giving Y−5. A count of 3 also yields the depths 2 and 3, with 3 as the default.
            _plancherAnnee = anneeMax - moisDispo + 1;
            // Profondeurs utiles : depuis 2 années comparées jusqu'au plafond.
            ProfondeursDisponibles = Enumerable.Range(2, Math.Max(1, moisDispo - 1)).ToList();

            // Par défaut, les trois dernières années (en cours comprise).
            _nbAnnees = Math.Min(3, moisDispo);

            var prevMonth = DateTime.Today.AddMonths(-1);
            // The backing fields are set directly, bypassing the setters, so building the view
            // model does not start a load. January therefore defaults to December.
            _moisSelectionne = prevMonth.Month;

            // The refresh command is disabled while IsLoading is true. ObservesProperty re-queries
            // that condition whenever IsLoading changes.
            RefreshCommand = new DelegateCommand(
                async () => await LoadAsync(),
                () => !IsLoading)
                .ObservesProperty(() => IsLoading);
        }

        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Comparaison mensuelle",
            Icon1Path = "pack://application:,,,/Ressources/Icons/BeneficeSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/BeneficeSidebar2.png",
            ToolTip = "Compare un même mois d'une année sur l'autre (avril 2023 / 2024 / 2025) pour voir l'évolution de l'activité"
        };

        private static async Task AppCommandAction()
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager
                    .RequestNavigate("TabRegion", nameof(ComparaisonMoisView));
            });
        }

        private List<ComparaisonAnnee> _lignes = new();
        public List<ComparaisonAnnee> Lignes
        {
            get => _lignes;
            set => SetProperty(ref _lignes, value);
        }

        private InstancesEnAttenteCa _instancesEnAttente = new();
        public InstancesEnAttenteCa InstancesEnAttente
        {
            get => _instancesEnAttente;
            set => SetProperty(ref _instancesEnAttente, value);
        }

        private UgVendues _ugVendues = new();
        public UgVendues UgVendues
        {
            get => _ugVendues;
            set => SetProperty(ref _ugVendues, value);
        }

        private List<ComparaisonFournisseur> _fournisseurs = new();
        public List<ComparaisonFournisseur> Fournisseurs
        {
            get => _fournisseurs;
            set => SetProperty(ref _fournisseurs, value);
        }

        private List<string> _colonnesAnnees = new();
        public List<string> ColonnesAnnees
        {
            get => _colonnesAnnees;
            set => SetProperty(ref _colonnesAnnees, value);
        }

        private ComparaisonSynthese _synthese = new();
        public ComparaisonSynthese Synthese
        {
            get => _synthese;
            set => SetProperty(ref _synthese, value);
        }

        /// <summary>
        /// La lecture en clair des chiffres de la comparaison.
        /// </summary>
        public SyntheseViewModel Conclusions { get; } = new("Comparaison mensuelle");

        /// <summary>
        /// This is a computed value, so it is raised by hand whenever IsLoading or Lignes changes.
        /// </summary>
        public bool AucuneDonnee => !IsLoading && (Lignes == null || Lignes.Count == 0);

        private async Task LoadAsync()
        {
            // A reload requested while another is running is deferred and started once the
            // current one has finished, so a selection change made during loading is reflected.
            if (IsLoading) { _rechargementDemande = true; return; }
            IsLoading = true;
            // The selection is copied before the first await. A change made during the load then
            // triggers a deferred reload instead of mixing parameters within this run.
            int mois = MoisSelectionne;
            int nbAnnees = NbAnnees;
            string titre = TitreComparaison;
            try
            {
                // Unlike the repository reads, a failure here leaves the try. The finally block
                // still resets IsLoading and runs any deferred reload, and the exception goes to
                // the caller.
                await _refresher.RefreshNowAsync();

                int anneeMax = DateTime.Today.Year;
                // For example, with current year Y, 3 years and a floor of Y−5, this gives Y−2.
                // The floor wins when the depth reaches past it.
                int anneeMin = Math.Max(_plancherAnnee, anneeMax - nbAnnees + 1);
                List<ComparaisonAnnee> data;
                // A failed read shows as an empty page rather than an error.
                try { data = await _repo.GetComparaisonAsync(mois, anneeMin, anneeMax); }
                catch { data = new List<ComparaisonAnnee>(); }

                // The largest sales figure gets a 420-wide bar and the others scale in proportion.
                // For example, 300000 against a maximum of 600000 gives 210. With no data, or a
                // maximum of zero, every width is 0.
                double maxCa = data.Count > 0 ? (double)data.Max(l => l.CA) : 0;
                foreach (var l in data)
                    l.CaBarWidth = maxCa > 0 ? (double)l.CA / maxCa * 420 : 0;

                var synthese = ComparaisonMoisRepository.Synthetiser(data, mois);

                List<ComparaisonFournisseur> fournisseurs;
                // Suppliers are requested only for the years present in the data. The two reads
                // below use the full year range, including years without sales.
                try { fournisseurs = await _repo.GetFournisseursAsync(mois, data.Select(l => l.Annee).ToList(), 12); }
                catch { fournisseurs = new(); }

                var colonnes = data.Select(l => l.Libelle).ToList();

                InstancesEnAttenteCa instances;
                try { instances = await _repo.GetInstancesEnAttenteAsync(mois, Enumerable.Range(anneeMin, anneeMax - anneeMin + 1).ToList()); }
                catch { instances = new(); }

                UgVendues ug;
                try { ug = await _repo.GetUgVenduesAsync(mois, Enumerable.Range(anneeMin, anneeMax - anneeMin + 1).ToList()); }
                catch { ug = new(); }

                // Every bound collection is swapped in one dispatcher call, so the view never
                // shows a mix of old and new results.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Lignes = data;
                    Fournisseurs = fournisseurs;
                    InstancesEnAttente = instances;
                    UgVendues = ug;
                    ColonnesAnnees = colonnes;
                    Synthese = synthese;
                    RaisePropertyChanged(nameof(AucuneDonnee));
                });
                var container = ContainerLocator.Container;
                bool voirMarges;
                // A failed permission lookup hides margins.
                try { voirMarges = container.Resolve<ISecurityService>().CanExecute("Marges", "Read"); }
                catch { voirMarges = false; }
                int moisSynthese = mois;
                // The title was captured at the start, so the conclusions match the data even if
                // the selection changed during the load.
                Conclusions.Publier(() => ComparaisonMoisSynthese.Construire(data, synthese, moisSynthese, DateTime.Today, voirMarges), titre);
            }
            finally
            {
                IsLoading = false;
                // Raised after IsLoading becomes false, because the value depends on it.
                System.Windows.Application.Current.Dispatcher.Invoke(() => RaisePropertyChanged(nameof(AucuneDonnee)));
                // The deferred reload runs once, using whatever selection is current at that
                // moment.
                if (_rechargementDemande)
                {
                    _rechargementDemande = false;
                    _ = LoadAsync();
                }
            }
        }

        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Loads only when nothing is shown yet. Returning to the tab keeps the last results.
            if (Lignes == null || Lignes.Count == 0)
                await LoadAsync();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        /// <summary>
        /// Pairs a month number with its French name for the month picker.
        /// </summary>
        public class MoisItem
        {
            public int Numero { get; set; }
            public string Nom { get; set; }
        }
    }
}
