/*
 * Drives the "boxes sold" statistics screen: it holds the filter state (date range, supplier,
 * client, channel, category, product search, comparison mode, grouping step), turns it into a
 * FiltreBoites, reads results through the repository and publishes them as bindable lists,
 * indicator cards and a synthesis. Most selector setters go through RechargerSiActif, which starts
 * LoadAsync unless _suspendre is set or the option lists are not loaded yet. LoadAsync serialises
 * reloads with IsLoading and _rechargerApres, so requests made during a pass cause one more pass
 * afterwards. OnNavigatedTo has to run first: it fills the supplier and client lists, sets
 * _optionsChargees, then starts the first read. The per-period histogram is rebuilt from cached
 * daily rows whenever the granularity changes, without a new query.
 */
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Statistiques.Services;

namespace DalvoNo.Modules.Statistiques.BoitesVendues;

/// <summary>
/// Vue « Boîtes vendues » (7bis/8) : nombre de boîtes effectivement vendues par période, par
/// fournisseur, client, DCI, produit — avec chiffre d'affaires, bénéfice, encaissement
/// (espèces/TPE) et part versée à l'organisme, face à une période de comparaison.
/// </summary>
[SecureResource("StatistiquesBoitesVendues")]
public class BoitesVenduesViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Source of every read: option lists, product search, the main result and the comparison
    /// totals.
    /// </summary>
    private readonly BoitesVenduesRepository _repo;
    /// <summary>
    /// Called at the start of every load pass, before any figure is read.
    /// </summary>
    private readonly IAnalyticsOnDemandRefresher _refresher;

    /// <summary>Suspend les rechargements en cascade le temps d'initialiser les filtres.</summary>
    private bool _suspendre;
    /// <summary>Un rechargement a été demandé pendant qu'un autre tournait : on en refait un ensuite.</summary>
    private bool _rechargerApres;
    /// <summary>Les listes des filtres (fournisseurs, clients…) sont chargées — déclenche la 1re lecture.</summary>
    private bool _optionsChargees;

    /// <summary>
    /// Sets the default range to the first of the current month through today, so on the 17th the
    /// range covers days 1 to 17. The selectors are then defaulted through their fields, not their
    /// setters, so constructing the object never starts a load.
    /// </summary>
    public BoitesVenduesViewModel(BoitesVenduesRepository repository, IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;
        // Période par défaut : le mois en cours, jusqu'à aujourd'hui
        var auj = DateTime.Today;
        _du = new DateTime(auj.Year, auj.Month, 1);
        _au = auj;

        // Refresh and search call LoadAsync directly, bypassing RechargerSiActif, so they run even
        // while _suspendre is set or before the options are loaded.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        // t0() is read each time a command runs rather than captured here, so a screen left open
        // past midnight uses the new day.
        AujourdHuiCommand = new DelegateCommand(async () => await SetRangeAsync(t0(), t0()));
        HierCommand = new DelegateCommand(async () => await SetRangeAsync(t0().AddDays(-1), t0().AddDays(-1)));
        SemaineCommand = new DelegateCommand(async () =>
        {
            // DayOfWeek counts Sunday as 0, so (value + 6) % 7 gives days since Monday: Wednesday
            // (3) gives 9 % 7 = 2 days back, Sunday (0) gives 6 days back, Monday gives 0.
            var lundi = t0().AddDays(-(((int)t0().DayOfWeek + 6) % 7));
            await SetRangeAsync(lundi, t0());
        });
        MoisEnCoursCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(t0().Year, t0().Month, 1), t0()));
        MoisPasseCommand = new DelegateCommand(async () =>
        {
            var premierDuMois = new DateTime(t0().Year, t0().Month, 1);
            // The day before the first of this month is the last day of the previous month,
            // whatever its length; in January this lands in December of the previous year, so the
            // year rolls back with it.
            var dernierDuMoisPrecedent = premierDuMois.AddDays(-1);
            await SetRangeAsync(new DateTime(dernierDuMoisPrecedent.Year, dernierDuMoisPrecedent.Month, 1), dernierDuMoisPrecedent);
        });
        AnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(t0().Year, 1, 1), t0()));
        DouzeMoisCommand = new DelegateCommand(async () =>
        {
            // Going back twelve months then forward one day gives a range of exactly one year
            // ending today, without counting today's calendar day twice. AddMonths clamps to the
            // end of shorter months.
            var du = t0().AddMonths(-12);
            await SetRangeAsync(du.AddDays(1), t0());
        });

        ReinitialiserFiltresCommand = new DelegateCommand(async () => await ReinitialiserFiltresAsync());
        RechercherCommand = new DelegateCommand(async () => await LoadAsync());
        EffacerRechercheCommand = new DelegateCommand(async () =>
        {
            // The setter of RechercheProduit never reloads on its own, so the explicit LoadAsync
            // below is what applies the cleared search.
            _suspendre = true;
            RechercheProduit = string.Empty;
            _suspendre = false;
            await LoadAsync();
        });

        // Les tableaux du détail s'analysent « au clic » : cliquer une ligne l'ajoute au filtre et
        // bascule sur un autre onglet pour voir ce que ça donne.
        FiltrerFournisseurCommand = new DelegateCommand<BoitesFournisseurRow>(
            async (r) =>
            {
                if (r == null) return;
                // A clicked supplier may be missing from the dropdown; it is then appended as a
                // new option. Concat builds a new list instance, so SetProperty sees a different
                // reference and notifies the view.
                var opt = Fournisseurs.FirstOrDefault(o => o.Valeur == r.FournisseurId);
                if (opt == null)
                {
                    opt = new OptionFiltre<Guid?> { Valeur = r.FournisseurId, Libelle = r.Fournisseur };
                    Fournisseurs = Fournisseurs.Concat(new[] { opt }).ToList();
                }
                // The selection is made under _suspendre so its setter does not start a load of
                // its own; the single load happens after the tab switch.
                _suspendre = true;
                FournisseurSelectionne = opt;
                _suspendre = false;
                // After filtering on a supplier, the clients tab opens to show who bought from
                // that supplier.
                OngletSelectionne = OngletClients;
                await LoadAsync();
            });
        FiltrerClientCommand = new DelegateCommand<BoitesClientRow>(
            async (r) =>
            {
                if (r == null) return;
                // Same pattern as the supplier row, keyed on ClientId, then the suppliers tab
                // opens.
                var opt = Clients.FirstOrDefault(o => o.Valeur == r.ClientId);
                if (opt == null)
                {
                    opt = new OptionFiltre<int?> { Valeur = r.ClientId, Libelle = r.Client };
                    Clients = Clients.Concat(new[] { opt }).ToList();
                }
                _suspendre = true;
                ClientSelectionne = opt;
                _suspendre = false;
                OngletSelectionne = OngletFournisseurs;
                await LoadAsync();
            });
        FiltrerDciCommand = new DelegateCommand<BoitesDciRow>(
            async (r) =>
            {
                // A DCI row is applied as a text search in DCI mode, not as an id filter; rows
                // with DciId 0 are ignored. The suspension also keeps the mode setter from
                // reloading, since the search text is already non-empty.
                if (r == null || r.DciId == 0) return;
                _suspendre = true;
                RechercheProduit = r.Dci;
                ModeRechercheSelectionne = ModesRecherche.First(m => m.Valeur == ModeRecherche.Dci);
                _suspendre = false;
                OngletSelectionne = OngletProduits;
                await LoadAsync();
            });

        // Valeurs par défaut des sélecteurs
        _comparaisonSelectionnee = Comparaisons[0];
        // Field initializers of the option lists run before the constructor body, so indexing them
        // here is valid; assigning the fields bypasses RechargerSiActif.
        _modeRechercheSelectionne = ModesRecherche[0];
        _canalSelectionne = Canaux[0];
        _categorieSelectionnee = Categories[0];
        _granulariteSelectionnee = Granularites[0];
        // Until ChargerOptionsAsync replaces them, both lists hold only their "all" sentinel.
        _fournisseurs = new List<OptionFiltre<Guid?>> { TousFournisseurs };
        _fournisseurSelectionne = TousFournisseurs;
        _clients = new List<OptionFiltre<int?>> { TousClients };
        _clientSelectionne = TousClients;
    }

    /// <summary>
    /// Read at call time, so presets always follow the current day.
    /// </summary>
    private static DateTime t0() => DateTime.Today;

    // ─── Filtre ────────────────────────────────────────────────────────
    private DateTime? _du;
    /// <summary>
    /// Changing Du or Au only refreshes PeriodeLabel; a new read needs SetRangeAsync, Refresh or
    /// another filter change.
    /// </summary>
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    private DateTime? _au;
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    /// <summary>
    /// A null date formats as an empty string, leaving just the dash.
    /// </summary>
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    // ─── Périodes pré-réglées ──────────────────────────────────────────
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand AujourdHuiCommand { get; }
    public DelegateCommand HierCommand { get; }
    public DelegateCommand SemaineCommand { get; }
    public DelegateCommand MoisEnCoursCommand { get; }
    public DelegateCommand MoisPasseCommand { get; }
    public DelegateCommand AnneeCommand { get; }
    public DelegateCommand DouzeMoisCommand { get; }
    public DelegateCommand ReinitialiserFiltresCommand { get; }
    public DelegateCommand RechercherCommand { get; }
    public DelegateCommand EffacerRechercheCommand { get; }
    public DelegateCommand<BoitesFournisseurRow> FiltrerFournisseurCommand { get; }
    public DelegateCommand<BoitesClientRow> FiltrerClientCommand { get; }
    public DelegateCommand<BoitesDciRow> FiltrerDciCommand { get; }

    // ─── Filtres déroulants ──────────────────────────────────────────
    public List<OptionFiltre<ModeComparaison>> Comparaisons { get; } = new()
    {
        new OptionFiltre<ModeComparaison> { Valeur = ModeComparaison.PeriodePrecedente, Libelle = "Période précédente" },
        new OptionFiltre<ModeComparaison> { Valeur = ModeComparaison.AnneePrecedente, Libelle = "Même période l'an dernier" },
        new OptionFiltre<ModeComparaison> { Valeur = ModeComparaison.Aucune, Libelle = "Aucune comparaison" }
    };

    /// <summary>
    /// A null Valeur means no channel filter; the strings are passed as they stand into
    /// FiltreBoites.Canal.
    /// </summary>
    public List<OptionFiltre<string?>> Canaux { get; } = new()
    {
        new OptionFiltre<string?> { Valeur = null, Libelle = "Toutes les ventes" },
        new OptionFiltre<string?> { Valeur = "Libre", Libelle = "Vente libre" },
        new OptionFiltre<string?> { Valeur = "Chifa", Libelle = "CHIFA" },
        new OptionFiltre<string?> { Valeur = "Preparation", Libelle = "Préparation" }
    };

    public List<OptionFiltre<string?>> Categories { get; } = new()
    {
        new OptionFiltre<string?> { Valeur = null, Libelle = "Tous les produits" },
        new OptionFiltre<string?> { Valeur = "Medicament", Libelle = "Médicament" },
        new OptionFiltre<string?> { Valeur = "Parapharmacie", Libelle = "Parapharmacie" },
        new OptionFiltre<string?> { Valeur = "Ingredient", Libelle = "Ingrédient" }
    };

    /// <summary>Produit recherché (nom commercial ou DCI).</summary>
    private string _rechercheProduit = string.Empty;
    public string RechercheProduit { get => _rechercheProduit; set => SetProperty(ref _rechercheProduit, value); }

    public List<OptionFiltre<ModeRecherche>> ModesRecherche { get; } = new()
    {
        new OptionFiltre<ModeRecherche> { Valeur = ModeRecherche.NomOuDci, Libelle = "Nom ou DCI" },
        new OptionFiltre<ModeRecherche> { Valeur = ModeRecherche.Nom, Libelle = "Nom commercial" },
        new OptionFiltre<ModeRecherche> { Valeur = ModeRecherche.Dci, Libelle = "DCI" }
    };

    /// <summary>
    /// The null "Automatique" entry makes ConstruirePeriodes pick the step from PasParDefaut(du,
    /// au).
    /// </summary>
    public List<OptionFiltre<GranulariteBoites?>> Granularites { get; } = new()
    {
        new OptionFiltre<GranulariteBoites?> { Valeur = null, Libelle = "Automatique" },
        new OptionFiltre<GranulariteBoites?> { Valeur = GranulariteBoites.Jour, Libelle = "Par jour" },
        new OptionFiltre<GranulariteBoites?> { Valeur = GranulariteBoites.Semaine, Libelle = "Par semaine" },
        new OptionFiltre<GranulariteBoites?> { Valeur = GranulariteBoites.Mois, Libelle = "Par mois" },
        new OptionFiltre<GranulariteBoites?> { Valeur = GranulariteBoites.Annee, Libelle = "Par année" }
    };

    /// <summary>
    /// Shared sentinels with a null Valeur meaning "no filter"; DecrirePerimetre skips null-valued
    /// options, so they never show in the scope text.
    /// </summary>
    private static readonly OptionFiltre<Guid?> TousFournisseurs = new() { Valeur = null, Libelle = "Tous les fournisseurs" };
    private static readonly OptionFiltre<int?> TousClients = new() { Valeur = null, Libelle = "Tous les clients" };

    /// <summary>Synthèse du fil — exposée telle quelle à la vue.</summary>
    public Synthese.SyntheseViewModel Synthese { get; } = new("Boîtes vendues");

    private OptionFiltre<ModeComparaison> _comparaisonSelectionnee;
    public OptionFiltre<ModeComparaison> ComparaisonSelectionnee
    {
        get => _comparaisonSelectionnee;
        // Reloads only when the value actually changes, since SetProperty returns false for an
        // equal value.
        set { if (SetProperty(ref _comparaisonSelectionnee, value)) RechargerSiActif(); }
    }

    private List<OptionFiltre<Guid?>> _fournisseurs = new();
    public List<OptionFiltre<Guid?>> Fournisseurs { get => _fournisseurs; set => SetProperty(ref _fournisseurs, value); }

    private OptionFiltre<Guid?> _fournisseurSelectionne;
    public OptionFiltre<Guid?> FournisseurSelectionne
    {
        get => _fournisseurSelectionne;
        set { if (SetProperty(ref _fournisseurSelectionne, value)) RechargerSiActif(); }
    }

    private List<OptionFiltre<int?>> _clients = new();
    public List<OptionFiltre<int?>> Clients { get => _clients; set => SetProperty(ref _clients, value); }

    private OptionFiltre<int?> _clientSelectionne;
    public OptionFiltre<int?> ClientSelectionne
    {
        get => _clientSelectionne;
        set { if (SetProperty(ref _clientSelectionne, value)) RechargerSiActif(); }
    }

    private OptionFiltre<ModeRecherche> _modeRechercheSelectionne;
    public OptionFiltre<ModeRecherche> ModeRechercheSelectionne
    {
        get => _modeRechercheSelectionne;
        // The search mode only affects the product search, so a change reloads only when there is
        // search text.
        set { if (SetProperty(ref _modeRechercheSelectionne, value) && !string.IsNullOrWhiteSpace(RechercheProduit)) RechargerSiActif(); }
    }

    private string? _infoRecherche;
    /// <summary>
    /// Keeps HasInfoRecherche in step for bindings that show or hide the search message.
    /// </summary>
    public string? InfoRecherche { get => _infoRecherche; set { if (SetProperty(ref _infoRecherche, value)) RaisePropertyChanged(nameof(HasInfoRecherche)); } }
    public bool HasInfoRecherche => !string.IsNullOrEmpty(InfoRecherche);

    private OptionFiltre<string?> _canalSelectionne;
    public OptionFiltre<string?> CanalSelectionne
    {
        get => _canalSelectionne;
        set { if (SetProperty(ref _canalSelectionne, value)) RechargerSiActif(); }
    }

    private OptionFiltre<string?> _categorieSelectionnee;
    public OptionFiltre<string?> CategorieSelectionnee
    {
        get => _categorieSelectionnee;
        set { if (SetProperty(ref _categorieSelectionnee, value)) RechargerSiActif(); }
    }

    private OptionFiltre<GranulariteBoites?> _granulariteSelectionnee;
    public OptionFiltre<GranulariteBoites?> GranulariteSelectionnee
    {
        get => _granulariteSelectionnee;
        // Granularity only regroups the cached daily rows, so it rebuilds the histogram locally
        // with no repository call.
        set { if (SetProperty(ref _granulariteSelectionnee, value)) ConstruirePeriodes(); }
    }

    // ─── État de la vue ────────────────────────────────────────────────
    public const int OngletPeriode = 0;
    /// <summary>
    /// Tab indices matching OngletSelectionne, used by the row commands to switch views after
    /// filtering.
    /// </summary>
    public const int OngletFournisseurs = 1;
    public const int OngletClients = 2;
    public const int OngletDci = 3;
    public const int OngletProduits = 4;

    private int _ongletSelectionne;
    public int OngletSelectionne { get => _ongletSelectionne; set => SetProperty(ref _ongletSelectionne, value); }

    private bool _isLoading;
    /// <summary>
    /// Besides driving the UI, IsLoading is the reentrancy guard checked at the top of LoadAsync.
    /// </summary>
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    private string? _erreur;
    /// <summary>
    /// HasErreur is raised with Erreur so bound indicators follow the message.
    /// </summary>
    public string? Erreur { get => _erreur; set { if (SetProperty(ref _erreur, value)) RaisePropertyChanged(nameof(HasErreur)); } }
    public bool HasErreur => !string.IsNullOrEmpty(Erreur);

    // ─── Données ───────────────────────────────────────────────────────
    private List<Indicateur> _indicateurs = new();
    public List<Indicateur> Indicateurs { get => _indicateurs; set => SetProperty(ref _indicateurs, value); }

    private List<Indicateur> _encaissement = new();
    public List<Indicateur> Encaissement { get => _encaissement; set => SetProperty(ref _encaissement, value); }

    private string? _libelleComparaison;
    public string? LibelleComparaison { get => _libelleComparaison; set => SetProperty(ref _libelleComparaison, value); }

    private List<BoitesFournisseurRow> _parFournisseur = new();
    public List<BoitesFournisseurRow> ParFournisseur { get => _parFournisseur; set => SetProperty(ref _parFournisseur, value); }
    private List<BoitesClientRow> _parClient = new();
    public List<BoitesClientRow> ParClient { get => _parClient; set => SetProperty(ref _parClient, value); }
    private List<BoitesDciRow> _parDci = new();
    public List<BoitesDciRow> ParDci { get => _parDci; set => SetProperty(ref _parDci, value); }
    private List<BoitesProduitRow> _parProduit = new();
    public List<BoitesProduitRow> ParProduit { get => _parProduit; set => SetProperty(ref _parProduit, value); }
    private List<BoitesPeriodeRow> _parPeriode = new();
    public List<BoitesPeriodeRow> ParPeriode { get => _parPeriode; set => SetProperty(ref _parPeriode, value); }

    private string? _noteProduits;
    /// <summary>Indication affichée au-dessus du tableau des produits quand il est tronqué.</summary>
    public string? NoteProduits { get => _noteProduits; set => SetProperty(ref _noteProduits, value); }

    /// <summary>Hauteur maximale des barres des histogrammes (px).</summary>
    public const double HauteurHistogramme = 150;

    /// <summary>
    /// Daily rows of the last read, kept so ConstruirePeriodes can regroup them on a granularity
    /// change.
    /// </summary>
    private List<BoitesJourBrut> _jours = new();

    // ─── Interactions ──────────────────────────────────────────────────

    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        // Both dates are set before one load, so a preset never triggers a read with half-updated
        // bounds.
        Du = du; Au = au;
        await LoadAsync();
    }

    /// <summary>Recharge pour un changement de filtre — sauf pendant l'initialisation des filtres
    /// ou avant que les options soient chargées (déclenché alors par <see cref="OnNavigatedTo"/>).</summary>
    private void RechargerSiActif()
    {
        // The returned task is discarded; overlapping calls are merged by LoadAsync's own
        // IsLoading guard.
        if (_suspendre || !_optionsChargees) return;
        _ = LoadAsync();
    }

    private async Task ReinitialiserFiltresAsync()
    {
        // The six setters below each call RechargerSiActif, so they run under _suspendre and a
        // single load follows. Dates, comparison and granularity are not reset. FirstOrDefault
        // falls back to the sentinels if a list is empty.
        _suspendre = true;
        FournisseurSelectionne = Fournisseurs.FirstOrDefault() ?? TousFournisseurs;
        ClientSelectionne = Clients.FirstOrDefault() ?? TousClients;
        CanalSelectionne = Canaux[0];
        CategorieSelectionnee = Categories[0];
        ModeRechercheSelectionne = ModesRecherche[0];
        RechercheProduit = string.Empty;
        _suspendre = false;
        await LoadAsync();
    }

    // ─── Chargement ────────────────────────────────────────────────────
    private async Task ChargerOptionsAsync()
    {
        // Both lists are read in parallel; a failure yields an empty list, so the screen still
        // opens with just the fixed options.
        var fournT = SafeAsync(() => _repo.ListerFournisseursAsync(), new List<(Guid, string)>());
        var clientsT = SafeAsync(() => _repo.ListerClientsAsync(), new List<(int, string)>());
        await Task.WhenAll(fournT, clientsT);
        // Order: "all" first, then the repository's suppliers, then the Guid.Empty entry last.
        var fourn = new List<OptionFiltre<Guid?>> { TousFournisseurs };
        fourn.AddRange(fournT.Result.Select(f => new OptionFiltre<Guid?> { Valeur = f.Item1, Libelle = f.Item2 }));
        // Ventes enregistrées hors fournisseur (Guid.Empty : inventaire, régularisation, import) —
        // elles pèsent dans les boîtes vendues et doivent pouvoir se lire à part.
        fourn.Add(new OptionFiltre<Guid?> { Valeur = Guid.Empty, Libelle = "Sans fournisseur (inventaire, régularisation…)" });
        // Client value 0 stands for counter sales and differs from null, which means all clients.
        var clients = new List<OptionFiltre<int?>> { TousClients, new() { Valeur = 0, Libelle = "Comptoir (sans client)" } };
        clients.AddRange(clientsT.Result.Select(c => new OptionFiltre<int?> { Valeur = c.Item1, Libelle = c.Item2 }));

        // Assignment happens on the UI thread under _suspendre, and _optionsChargees is set only
        // afterwards, so none of these setters starts a load.
        Application.Current.Dispatcher.Invoke(() =>
        {
            _suspendre = true;
            Fournisseurs = fourn;
            Clients = clients;
            FournisseurSelectionne = fourn[0];
            ClientSelectionne = clients[0];
            _suspendre = false;
        });
        _optionsChargees = true;
    }

    private async Task LoadAsync()
    {
        // A call arriving during a pass only sets the flag and returns at once, before the data is
        // read. The running loop then makes another pass, so three filter changes during one read
        // lead to one extra pass, not three.
        if (IsLoading) { _rechargerApres = true; return; }
        IsLoading = true;
        try
        {
            do
            {
                // The flag is cleared before the pass, so only requests arriving during this pass
                // cause a repeat.
                _rechargerApres = false;
                await ChargerUneFoisAsync();
            } while (_rechargerApres);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// One full read: refresh, resolve dates and search, query main and comparison data in
    /// parallel, then publish on the UI thread.
    /// </summary>
    private async Task ChargerUneFoisAsync()
    {
        // Cleared first, so a message from an earlier failure does not stay up during a successful
        // pass.
        Erreur = null;

        // Les chiffres lus sont ceux des statistiques : on rattrape d'abord tout ce qui reste en
        // attente, pour ne jamais afficher une période vieille de plusieurs heures.
        await _refresher.RefreshNowAsync();

        // Du goes through FormuleOfficine.ClampDuBi and is written back, so the label shows the
        // date actually used.
        Du = FormuleOfficine.ClampDuBi(Du);

        // Null dates default to today, and a reversed range is swapped for the query only: Du on
        // the 20th and Au on the 5th query days 5 to 20, while the properties keep their values.
        var du = (Du ?? DateTime.Today).Date;
        var au = (Au ?? DateTime.Today).Date;
        if (au < du) (du, au) = (au, du);

        // Null means no product filter. An empty collection means nothing matched, and a failed
        // search also falls back to empty, showing "no product matches".
        IReadOnlyCollection<Guid>? produits = null;
        var mode = ModeRechercheSelectionne?.Valeur ?? ModeRecherche.NomOuDci;
        if (!string.IsNullOrWhiteSpace(RechercheProduit))
        {
            produits = await SafeAsync<IReadOnlyCollection<Guid>>(() => _repo.RechercherProduitsAsync(RechercheProduit, mode), Array.Empty<Guid>());
            InfoRecherche = produits is null ? null
                : produits.Count == 0 ? $"Aucun produit ne correspond à « {RechercheProduit.Trim()} »."
                : $"{produits.Count:N0} produit(s) correspondent à « {RechercheProduit.Trim()} » ({ModeRechercheSelectionne?.Libelle}).";
        }
        else InfoRecherche = null;

        // Options with a null Valeur pass null, leaving that dimension unfiltered; Guid.Empty and
        // client 0 pass through as real values.
        var filtre = new FiltreBoites
        {
            DuKey = BoitesVenduesRepository.DateKey(du),
            AuKey = BoitesVenduesRepository.DateKey(au),
            FournisseurId = FournisseurSelectionne?.Valeur,
            ClientId = ClientSelectionne?.Valeur,
            Canal = CanalSelectionne?.Valeur,
            Categorie = CategorieSelectionnee?.Valeur,
            ProduitIds = produits
        };

        // A null selection counts as no comparison; PeriodeComparaison may return null, and then
        // no second query runs.
        var modeComp = ComparaisonSelectionnee?.Valeur ?? ModeComparaison.Aucune;
        var periodeComp = BoitesVenduesRepository.PeriodeComparaison(du, au, modeComp);

        // Chaque lecture isolée : si l'une échoue (base injoignable…), on se rabat sur une valeur
        // vide et le résultat est signalé comme incomplet.
        var echec = false;
        // Unlike SafeAsync, this records any failure in the captured echec flag, so the screen can
        // mark the result as partial while still showing the rest.
        async Task<T> TenterAsync<T>(Func<Task<T>> f, T repli)
        {
            try { return await f(); }
            catch { echec = true; return repli; }
        }

        // The comparison totals reuse the same filter with other date keys through AvecPeriode and
        // run in parallel with the main read.
        var resT = TenterAsync(() => _repo.ChargerAsync(filtre, 2000), new ResultatBoites());
        var compT = periodeComp is { } pc
            ? TenterAsync<TotauxBoites?>(() => _repo.GetTotauxAsync(filtre.AvecPeriode(BoitesVenduesRepository.DateKey(pc.Item1), BoitesVenduesRepository.DateKey(pc.Item2))), null)
            : Task.FromResult<TotauxBoites?>(null);
        await Task.WhenAll(resT, compT);
        var resultat = resT.Result;
        var totaux = resultat.Totaux;
        var comp = compT.Result;
        var produitsLus = resultat.Produits;
        // The label exists only when a comparison period does; a null label shows "Sans
        // comparaison" and suppresses the "Avant" references on the cards.
        var libComp = modeComp switch
        {
            ModeComparaison.PeriodePrecedente when periodeComp is { } p => $"la période précédente ({p.Item1:dd/MM/yyyy} – {p.Item2:dd/MM/yyyy})",
            ModeComparaison.AnneePrecedente when periodeComp is { } p => $"la même période l'an dernier ({p.Item1:dd/MM/yyyy} – {p.Item2:dd/MM/yyyy})",
            _ => null
        };
        // Built before the dispatcher call, so the UI thread only assigns ready values.
        var indicateurs = ConstruireIndicateurs(totaux, comp, libComp);
        var encaissement = ConstruireEncaissement(totaux);
        var perimetre = DecrirePerimetre();

        // Invoke blocks until every bound property is assigned, so the synthesis below is
        // published after the view data.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Indicateurs = indicateurs;
            Encaissement = encaissement;
            LibelleComparaison = libComp is null ? "Sans comparaison" : $"Comparé à {libComp}";
            ParFournisseur = resultat.Fournisseurs;
            ParClient = resultat.Clients;
            ParDci = resultat.Dcis;
            ParProduit = produitsLus;
            // The note is shown only when the repository flags the product list as truncated.
            NoteProduits = resultat.ProduitsTronques
                ? $"Les {produitsLus.Count:N0} produits les plus vendus sur {totaux.NbProduits:N0} — affiner avec la recherche pour voir les autres."
                : null;
            // _jours must be assigned before ConstruirePeriodes, which reads that field.
            _jours = resultat.Jours;
            ConstruirePeriodes();
            Erreur = echec
                ? "Une partie des chiffres n'a pas pu être lue (base injoignable ?). Cliquer « Actualiser » pour réessayer."
                : null;
        });

        // Synthèse : si des indicateurs sont illisibles, la conclusion est désactivée — on ne tire
        // pas de conclusions d'un résultat partiel.
        if (echec)
            Synthese.Publier(new Synthese.SyntheseBuilder().Attention(
                "Une partie des chiffres n'a pas pu être lue : aucune conclusion n'est tirée d'un résultat incomplet.").Construire(), PeriodeLabel);
        else
            Synthese.Publier(() => BoitesVenduesSynthese.Construire(totaux, comp, libComp, resultat.Fournisseurs, resultat.Clients, produitsLus, du, au, perimetre, resultat.Dcis), PeriodeLabel);
    }

    /// <summary>
    /// Bars share one scale, the largest CA or bénéfice of all periods: with max 5000, a CA of 2500
    /// gives 75 px and a bénéfice of 1000 gives 30 px. Zero or negative values get no bar.
    /// </summary>
    private void ConstruirePeriodes()
    {
        var du = (Du ?? DateTime.Today).Date;
        var au = (Au ?? DateTime.Today).Date;
        var granularite = GranulariteSelectionnee?.Valeur ?? BoitesVenduesRepository.PasParDefaut(du, au);
        var periodes = BoitesVenduesRepository.Regrouper(_jours ?? new(), granularite);
        // Zero when there are no periods, which keeps the division below from running.
        var max = periodes.Count > 0 ? periodes.Max(r => Math.Max(r.CA, r.Benefice)) : 0m;
        foreach (var r in periodes)
        {
            r.HauteurCA = max > 0 && r.CA > 0 ? (double)(r.CA / max) * HauteurHistogramme : 0d;
            r.HauteurBenefice = max > 0 && r.Benefice > 0 ? (double)(r.Benefice / max) * HauteurHistogramme : 0d;
        }
        ParPeriode = periodes;
    }

    /// <summary>
    /// Used for the box counts and sale counts; other figures format with the current culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    // ─── Commande de navigation ────────────────────────────────────────
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Boîtes vendues",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ChiffreAffaireSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ChiffreAffaireSidebar2.png",
        ToolTip = "Ouvre le nombre de boîtes vendues, le CA, le bénéfice et l'encaissement (espèces / TPE) par période, fournisseur, client et DCI"
    };

    /// <summary>
    /// Opens BoitesVenduesView in TabRegion through the shared region manager, dispatched to the UI
    /// thread.
    /// </summary>
    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "BoitesVenduesView"));
    }

    /// <summary>
    /// Builds five cards. Relative variations are null when there is no comparison or the
    /// comparison totals are empty; the margin card instead shows a difference in points, so 25 %
    /// against 20 % gives +5.
    /// </summary>
    private static List<Indicateur> ConstruireIndicateurs(TotauxBoites t, TotauxBoites? c, string? libComp)
    {
        // "Avant" text is produced only when both comparison totals and a comparison label exist.
        string? reference(string? v) => c is null || libComp is null ? null : $"Avant : {v}";

        double? variation(decimal avant, decimal apres) => c is null || c.EstVide
            ? null : Statistiques.Synthese.Fmt.Variation(avant, apres);

        return new List<Indicateur>
        {
            new()
            {
                // Boxes use "#,##0.##" because quantities may be fractional; the average per sale
                // below is guarded by NbVentes > 0, so 300 boxes over 120 sales reads 2.5.
                Titre = "BOÎTES VENDUES",
                Valeur = t.Boites.ToString("#,##0.##", Fr),
                Detail = $"{t.NbProduits:N0} produits · {t.NbLignes:N0} lignes",
                Variation = variation(c?.Boites ?? 0, t.Boites),
                Reference = reference(c?.Boites.ToString("#,##0.##", Fr))
            },
            new()
            {
                Titre = "CHIFFRE D'AFFAIRES",
                Valeur = $"{t.CA:N2} DA",
                Detail = $"Prix moyen : {t.PrixMoyenBoite:N2} DA / boîte",
                Variation = variation(c?.CA ?? 0, t.CA),
                Reference = reference($"{c?.CA:N2} DA")
            },
            new()
            {
                Titre = "BÉNÉFICE",
                Valeur = $"{t.Benefice:N2} DA",
                Detail = $"{t.BeneficeParBoite:N2} DA / boîte · coût {t.CoutAchat:N2} DA",
                Variation = variation(c?.Benefice ?? 0, t.Benefice),
                Reference = reference($"{c?.Benefice:N2} DA")
            },
            new()
            {
                Titre = "TAUX DE MARGE",
                Valeur = $"{t.TauxMarge:0.##} %",
                Detail = "Bénéfice / CA",
                Variation = c is null || c.EstVide ? null : (double?)(t.TauxMarge - c.TauxMarge),
                EnPoints = true,
                Reference = reference($"{c?.TauxMarge:0.##} %")
            },
            new()
            {
                Titre = "VENTES (TICKETS)",
                Valeur = $"{t.NbVentes.ToString("N0", Fr)}",
                Detail = t.NbVentes > 0 ? $"{(t.Boites / t.NbVentes):0.##} boîtes / vente · {t.NbClients:N0} clients" : "—",
                Variation = c is null || c.EstVide ? null : Statistiques.Synthese.Fmt.Variation(c.NbVentes, t.NbVentes),
                Reference = reference(c?.NbVentes.ToString("N0", Fr))
            }
        };
    }

    /// <summary>Les 4 moyens d'encaissement d'un résultat, avec leur part de ce qui a été encaissé.</summary>
    private static List<Indicateur> ConstruireEncaissement(TotauxBoites t)
    {
        // The percentage base is cash plus card only; the insurer share and the uncollected amount
        // are shown but left out of that base. A zero base shows a dash.
        var encaisse = t.Especes + t.Tpe;
        string part(decimal v) => encaisse != 0 ? $"{Statistiques.Synthese.Fmt.Part(v, encaisse):0.#} % de l'encaissé" : "—";
        return new List<Indicateur>
        {
            new() { Titre = "ESPÈCES", Valeur = $"{t.Especes:N2} DA", Detail = part(t.Especes) },
            new() { Titre = "TPE (CARTE)", Valeur = $"{t.Tpe:N2} DA", Detail = part(t.Tpe) },
            new() { Titre = "PART ORGANISME", Valeur = $"{t.PartCaisse:N2} DA", Detail = "CHIFA — versée plus tard par la caisse" },
            new() { Titre = "NON ENCAISSÉ À LA VENTE", Valeur = $"{t.NonEncaisse:N2} DA", Detail = "Crédit client, ticket modérateur versé à part" }
        };
    }

    /// <summary>Périmètre visé par les filtres — rappelé dans la synthèse.</summary>
    private string? DecrirePerimetre()
    {
        // Only filters with a non-null value are listed, so the Guid.Empty supplier and the
        // counter client (0) do appear. Returns null when no filter is active.
        var morceaux = new List<string>();
        if (FournisseurSelectionne?.Valeur != null) morceaux.Add("le fournisseur " + FournisseurSelectionne.Libelle);
        if (ClientSelectionne?.Valeur != null) morceaux.Add("le client " + ClientSelectionne.Libelle);
        if (CanalSelectionne?.Valeur != null) morceaux.Add(CanalSelectionne.Libelle);
        if (CategorieSelectionnee?.Valeur != null) morceaux.Add(CategorieSelectionnee.Libelle);
        if (!string.IsNullOrWhiteSpace(RechercheProduit)) morceaux.Add($"« {RechercheProduit.Trim()} » ({ModeRechercheSelectionne?.Libelle})");
        return morceaux.Count == 0 ? null : string.Join(", ", morceaux);
    }

    /// <summary>
    /// Swallows any exception and returns the fallback without recording a failure, unlike
    /// TenterAsync.
    /// </summary>
    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); }
        catch { return fallback; }
    }

    // ─── Navigation ────────────────────────────────────────────────────
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Setup runs once per instance; later navigations to the same view neither reload the
        // options nor re-read data. Being async void, its errors are caught here and shown through
        // Erreur.
        if (_optionsChargees) return;
        try
        {
            await ChargerOptionsAsync();
            // Les options chargées, la 1re lecture part.
            await LoadAsync();
        }
        catch (Exception ex) { Erreur = "Chargement impossible : " + ex.Message; }
    }
    /// <summary>
    /// Returning true lets the region reuse this instance on every navigation, which is why the
    /// one-time guard in OnNavigatedTo matters.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }
}
