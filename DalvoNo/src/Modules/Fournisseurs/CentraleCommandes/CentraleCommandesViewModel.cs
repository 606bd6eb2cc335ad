/*
 * Backs the order-centralising screen. Shared state for the whole partial class lives in its
 * fields, and the constructor sets it up. Two lazy foreign-key loaders fill the bound product and
 * supplier lists once they report IsLoaded, copying the entries on the UI dispatcher. Memorised
 * settings go straight into fields, and Prism delegate commands are wired to async or sync
 * handlers. A two-minute DispatcherTimer reruns LoadBesoinsAsync outside call mode.
 * Collection-change handlers keep row commands attached and re-raise the derived visibility flags
 * that the view binds to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Caching.Memory;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.UI.Collections;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    [SecureResource("CentraleCommandes")]
    public partial class CentraleCommandesViewModel : BindableBase, INavigationAware, IDisposable
    {
        private readonly CommandeRepository _repository;
        private readonly IForeignKeyCacheService _foreignKeyCacheService;
        /// <summary>
        /// Bound supplier list, kept as a copy of _fournisseursLoader.Collection. It is only
        /// refilled on the UI dispatcher when the loader reports IsLoaded true.
        /// </summary>
        private readonly ObservableCollection<ForeignKeyEntity<Guid>> _fournisseursFiltre = new();
        /// <summary>
        /// Bound product list for call mode. It is rebuilt on every IsLoaded change of
        /// _produitsLoader, and is left empty when the loader reports not loaded.
        /// </summary>
        private readonly ObservableCollection<ProduitAppelEntry> _produitsAppel = new();
        private readonly CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>> _fournisseursLoader;
        private readonly CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>> _produitsLoader;
        private bool _manquantsCommandes;

        /// <summary>Compteur d'évolution des lignes : un produit dont
        /// QuantiteCommandee change sans changer de position reste détecté
        /// (la collection Lignes ne notifie pas les changements d'élément).</summary>
        private int _versionLignes;
        private int _nbAutresGrossistes;
        private Guid? _produitAppelId;
        private bool _isModeAppel;
        private string _appelFournisseurNom;
        private decimal _appelSolde;
        private DateTime? _appelEcheance;
        private bool _appelFacturesEchues;
        private decimal _appelBonsEnCours;

        /// <summary>Grossiste affiché (liste choisissable).</summary>
        private Guid? _selectedFournisseurId;

        /// <summary>
        /// RangeObservableCollection raises change events for the rows but not for edits inside a
        /// row, which is why _versionLignes exists alongside it.
        /// </summary>
        public RangeObservableCollection<LigneCommandeSet> Lignes { get; } = new();
        public RangeObservableCollection<LigneCommandeSet> LignesAppel { get; } = new();

        /// <summary>Horizon de couverture choisi pour ce bon : null = réglage de l'officine,
        /// sinon un nombre de jours global (flux tendu / 10 j / 15 j / 1 mois).</summary>
        private int? _horizonChoisi;
        /// <summary>
        /// The first entry carries null so the picker can offer the officine setting. Every other
        /// entry is a plain day count, so choosing "10 jours" means a horizon of 10.
        /// </summary>
        public IReadOnlyList<HorizonOption> HorizonsCouverture { get; } = new[]
        {
            new HorizonOption(null, "Réglage de l'officine"),
            new HorizonOption(2, "2 jours (flux tendu)"),
            new HorizonOption(7, "1 semaine (7 j)"),
            new HorizonOption(10, "10 jours"),
            new HorizonOption(15, "15 jours"),
            new HorizonOption(30, "1 mois (30 j)")
        };
        private decimal? _soldeChoisi;
        private string? _soldeChoisiInfo;
        private bool _soldeChoisiEchu;
        /// <summary>
        /// Keyed by Guid. Unlike _comptes, this reference is not readonly, so the whole dictionary
        /// can be swapped rather than cleared.
        /// </summary>
        private Dictionary<Guid, decimal> _francos = new();
        private readonly Dictionary<Guid, CommandeRepository.CompteGrossiste> _comptes = new();
        public ObservableCollection<FrancoBon> FrancosBons { get; } = new();
        private CancellationTokenSource? _prixCts;

        private bool _applicationConditions;
        /// <summary>
        /// Two-level cache: an outer Guid key leads to a per-Guid dictionary of ConditionsAchat.
        /// Lookups need both keys.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<Guid, ConditionsAchat>> _conditionsCache = new();

        /// <summary>Saisie rapide d'une remise qui va intégrer la grille du grossiste (tout le
        /// catalogue d'un coup) — avec ses paliers, ses durées et ses gammes.</summary>
        private decimal? _nouvelleOffreValeur;
        private decimal? _nouvelleOffrePayees;
        private decimal? _nouvelleOffrePrix;
        private decimal? _nouvelleOffrePalier;
        private DateTime? _nouvelleOffreFin;
        private decimal? _nouvelleOffreRemiseSupp;
        private bool _nouvelleOffreGamme;
        private TypeBonus _nouvelleOffreType = TypeBonus.UG_Qte;
        /// <summary>
        /// Same two-level Guid keying as _conditionsCache, but each leaf holds a list, so one pair
        /// of keys can map to several promotions.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<Guid, List<PromotionGrossisteSet>>> _promosCache = new();
        public ObservableCollection<PromotionGrossisteSet> OffresProduit { get; } = new();

        private readonly Dictionary<Guid, decimal> _anDernier = new();
        private readonly Dictionary<Guid, int> _picDans = new();
        private readonly Dictionary<Guid, decimal> _moyenneAn = new();
        /// <summary>
        /// Starts at today's date at construction. It can serve as the day stamp for the three
        /// per-Guid caches just above.
        /// </summary>
        private DateTime _dateCaches = DateTime.Today;
        /// <summary>
        /// Fixed choices offered to the view, in days.
        /// </summary>
        public IReadOnlyList<int> ChoixJoursAvantPic { get; } = new[] { 14, 21, 30 };
        /// <summary>
        /// Fixed choices offered to the view, in days. The 0 entry is a valid selectable value.
        /// </summary>
        public IReadOnlyList<int> ChoixStockSaison { get; } = new[] { 0, 7, 15, 21, 30, 45 };
        private bool _deduireEquivalents;

        /// <summary>Avec la saison : s'approvisionner 15 j avant le pic (plus cher) — opt-in.</summary>
        private bool _anticiperSaison;

        /// <summary>Quand faire le plein de saison (jours d'avance, sur le réglage enregistré).</summary>
        private int _joursStockSaison = 15;

        /// <summary>Suspendre les reports rendus caducs (sécurité anti déviance, visible).</summary>
        private bool _suspendreRechargement;
        /// <summary>
        /// Nullable because it is created only when a WPF Application exists. Without one, no
        /// periodic reload ever runs.
        /// </summary>
        private readonly DispatcherTimer? _relectureBesoins;

        private string _repartitionInfo;

        /// <summary>Tout ce qui a été reporté pour succès (nom, instances désormais couvertes) : étiquette
        /// d'Annuler ET motif d'envoyer les lignes à 0 (plus aucun besoin), pas simple mise à l'écart.</summary>
        private List<(Guid ProduitSetId, string Nom, decimal Restant, bool SansInstance)> _dernierReport = new();

        public ObservableCollection<BesoinManquantEntry> ManquantsInstances { get; } = new();

        /// <summary>Commandes spéciales clients prises à la pharmacie (délivrance à venir).</summary>
        public ObservableCollection<CommandeClientEntry> CommandesClients { get; } = new();

        /// <summary>
        /// Replaceable confirmation hook, internal so the Yes/No MessageBox can be swapped out. It
        /// returns true only on Yes; closing the box or pressing No gives false, and No is the
        /// default button. The "0.##" format prints 3 as "3" and 2.5 as "2.5".
        /// </summary>
        internal Func<BesoinManquantEntry, bool> ConfirmerCommandeSansBon = b =>
            MessageBox.Show(
                $"Marquer « {b.NomProduit} » commandé ? Aucune ligne à l'écran ne couvre ses {b.QteManquante:0.##} boîte(s) attendue(s).\n\n"
                + "Il quittera la suggestion. S'il n'arrive pas, il reviendra au volet dans 2 jours (« rien reçu »).",
                "Centrale des commandes",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) == MessageBoxResult.Yes;

        /// <summary>Profil d'officine : true = grossiste principal unique (vrac, pas d'appels),
        /// false = plusieurs grossistes (commande précise, contrôle coût).</summary>
        private bool _unSeulGrossiste;

        /// <summary>Choix d'arrondi du bon : true = au plus juste (besoin remonté, on réduit s'il
        /// y a trop) ; false = arrondi standard (boîtes de 6/10/20 au besoin).</summary>
        private bool _arrondiJuste;

        /// <summary>Budget d'achat du jour (HT) : aide au calcul chez le grossiste ; null = sans
        /// objectif. Au-delà, proposer le report des lignes les plus loin de leur besoin.</summary>
        private decimal? _budgetJour;

        /// <summary>Achats déjà pris chez ce grossiste aujourd'hui (hors bon en cours).</summary>
        private decimal _dejaCommandeAujourdhui;
        private Prism.Commands.DelegateCommand? _passerTousPaliers;
        private string? _signatureBesoins;
        private bool _besoinsSeulement = true;
        private FiltreTypeProduit _typeProduit;
        private bool _isLoading;
        private int _totalLignes;
        private decimal _totalQte;
        private decimal _totalMontant;
        private bool _validationEnCours;
        private CancellationTokenSource? _historiqueCts;
        private LigneCommandeSet? _selectedLigne;
        private bool _voletAgrandi;
        private string _aPayerInfo;
        private bool _aPayerEchu;
        private string _aPayerDetail;
        /// <summary>
        /// Each tuple holds a day count, an amount, an overdue amount and a number of suppliers.
        /// </summary>
        private List<(int jours, decimal montant, decimal echu, int nbGrossistes)> _echeancier;
        private CancellationTokenSource? _saisonCts;
        private string? _historiqueProduitNom;
        public ObservableCollection<AchatFournisseurHistoEntry> HistoriqueFournisseur { get; } = new();

        public ObservableCollection<ComparatifFournisseurEntry> ComparatifFournisseurs { get; } = new();
        /// <summary>
        /// Initial and maximum count of 1, so at most one holder passes at a time; a second caller
        /// waits until Release.
        /// </summary>
        private readonly SemaphoreSlim _verrouAnnonce = new(1, 1);

        private bool _signalerPaliers = true;

        /// <summary>Rotation de stock : articles qui se vendent en été mais pas l'hiver (vu sur l'exercice
        /// précédent : la vente était là, jetable chaque automne) — à prendre et couper en fin de saison.</summary>
        public ObservableCollection<RotationSaisonEntry> RotationSaisonniere { get; } = new();

        public ObservableCollection<InstanceManquanteEntry> InstancesSelection { get; } = new();
        private bool _detailsOuverts = true;
        private CancellationTokenSource? _hydratationCts;
        private string? _alerteInstanceAppel;
        private string? _derniereValidation;
        private Prism.Commands.DelegateCommand? _ouvrirJournalCommand;

        private string? _derniereAnnonce;

        /// <summary>L'annonce d'un grossiste échoue (courriel manquant, envoi refusé…) : l'erreur est
        /// affichée LIGNE PAR LIGNE en rouge dans le bon (« document — raison ») — plus besoin d'aller
        /// chercher un bon de commande qui, de toute façon, n'aurait pas été produit.</summary>
        private readonly Dictionary<Guid, string> _erreursAnnonce = new();
        private readonly Dictionary<string, string> _erreurs = new();

        /// <summary>
        /// The filter picker offers exactly these three values, in this order.
        /// </summary>
        public IReadOnlyList<FiltreTypeProduit> TypesProduit { get; } = new[]
        {
            FiltreTypeProduit.Tous,
            FiltreTypeProduit.Medicaments,
            FiltreTypeProduit.Parapharmacie
        };

        /// <summary>
        /// For each Guid, a list of (supplier id, name, conditions) triples. It is replaced
        /// wholesale rather than edited in place.
        /// </summary>
        private Dictionary<Guid, List<(Guid fid, string nom, ConditionsAchat cond)>> _conditionsTous = new();
        private readonly HashSet<Guid> _nonSubstituables = new();
        private Dictionary<Guid, List<PromotionGrossisteSet>> _promosTous = new();
        public ObservableCollection<PromotionGrossisteSet> OffresGrossiste { get; } = new();

        /// <summary>
        /// Both dependencies are stored before the loaders are built, because the loader factory
        /// receives _foreignKeyCacheService.
        /// </summary>
        public CentraleCommandesViewModel(CommandeRepository repository, IForeignKeyCacheService foreignKeyCacheService)
        {
            _repository = repository;
            _foreignKeyCacheService = foreignKeyCacheService;

            // Active products, with NomCommercial used both as the display value and as the sort
            // key.
            _produitsLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<ProduitSet, Guid>(
                _foreignKeyCacheService,
                p => p.NomCommercial,
                query => query.OrderBy(p => p.NomCommercial),
                null);
            _produitsLoader.PropertyChanged += (s, e) =>
            {
                // Ignore every other property change from the loader. Only the loaded state drives
                // a rebuild.
                if (e.PropertyName != "IsLoaded")
                    return;

                // Invoke runs the rebuild synchronously on the UI thread, which the bound
                // ObservableCollection requires. The raising thread waits until it finishes.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Clearing comes before the IsLoaded check, so a transition back to not loaded
                    // empties the list instead of leaving stale products.
                    _produitsAppel.Clear();
                    if (_produitsLoader.IsLoaded)
                    {
                        foreach (var produit in _produitsLoader.Collection)
                            _produitsAppel.Add(new ProduitAppelEntry(produit.Id, produit.Value, BuildApercuAsync));
                    }
                    // Raised by hand after the rebuild, so bindings to ProduitsAppel re-read it.
                    RaisePropertyChanged(nameof(ProduitsAppel));
                });
            };

            _fournisseursLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<FournisseurSet, Guid>(
                _foreignKeyCacheService,
                p => p.Nom,
                query => query.OrderBy(p => p.Nom),
                null);
            _fournisseursLoader.PropertyChanged += (s, e) =>
            {
                // Unlike the product handler, this reacts only when loading completes. A
                // transition to not loaded leaves the supplier list as it was.
                if (e.PropertyName == "IsLoaded" && _fournisseursLoader.IsLoaded)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _fournisseursFiltre.Clear();
                        foreach (var fournisseur in _fournisseursLoader.Collection)
                            _fournisseursFiltre.Add(fournisseur);
                        RaisePropertyChanged(nameof(Fournisseurs));

                        // The memorised supplier is restored only while none is selected, and only
                        // if its id is in the freshly loaded list. For example, a memorised id
                        // that is now inactive leaves the selection null. The property setter is
                        // used so its side effects run.
                        if (!_selectedFournisseurId.HasValue)
                        {
                            var memorise = LireFournisseurMemorise();
                            if (memorise.HasValue && _fournisseursFiltre.Any(f => f.Id == memorise.Value))
                                SelectedFournisseurId = memorise;
                        }
                    });
                }
            };

            // The shown lists are copies of the loaders, so their refresh button runs the loader's RefreshCommand.
            LookupRefreshRegistry.Register(_produitsAppel, _produitsLoader.RefreshCommand);
            LookupRefreshRegistry.Register(_fournisseursFiltre, _fournisseursLoader.RefreshCommand);

            // CanValider gates execution. The view only re-checks it when the command's
            // CanExecuteChanged is raised.
            ValiderCommand = new Prism.Commands.DelegateCommand(async () => await ValiderCommandeAsync(), CanValider);
            RepartirAuMoinsCherCommand = new Prism.Commands.DelegateCommand(async () => await RepartirAuMoinsCherAsync());
            ToutChezLeGrossisteCommand = new Prism.Commands.DelegateCommand(ToutChezLeGrossiste);
            CommanderChezCommand = new Prism.Commands.DelegateCommand<ComparatifFournisseurEntry>(async c => await CommanderChezAsync(c));
            MarquerDispoSelectionCommand = new Prism.Commands.DelegateCommand(() => MarquerSelection(DisponibiliteFournisseur.DISPONIBLE));
            MarquerRuptureSelectionCommand = new Prism.Commands.DelegateCommand(() => MarquerSelection(DisponibiliteFournisseur.NON_DISPONIBLE));
            MarquerQuotaSelectionCommand = new Prism.Commands.DelegateCommand(() => MarquerSelection(DisponibiliteFournisseur.DISPONIBLE_QUOTA));

            // These reads assign backing fields directly, bypassing the property setters. No
            // change notification or setter side effect fires during construction.
            _horizonChoisi = LireHorizonMemorise();
            (_deduireEquivalents, _anticiperSaison) = LireOptionsMemorisees();
            _joursStockSaison = LireJoursStockSaison();
            _unSeulGrossiste = LireProfil();
            FluxTenduCommand = new Prism.Commands.DelegateCommand(AppliquerFluxTendu);
            ReporterPourBudgetCommand = new Prism.Commands.DelegateCommand(ReporterPourBudget);

            if (Application.Current != null)
            {
                // Fires every two minutes on the UI dispatcher thread for as long as the view
                // model lives.
                _relectureBesoins = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
                _relectureBesoins.Tick += (_, _) =>
                {
                    // Skipped while call mode is on. The discard means a failing load is not
                    // observed here.
                    if (!IsModeAppel)
                        _ = LoadBesoinsAsync();
                };
                _relectureBesoins.Start();
            }

            AnnulerReportCommand = new Prism.Commands.DelegateCommand(AnnulerReport);
            StandardCommand = new Prism.Commands.DelegateCommand(AppliquerStandard);
            AjouterPromoCommand = new Prism.Commands.DelegateCommand(async () => await AjouterPromoAsync());
            ReprendreIciCommand = new Prism.Commands.DelegateCommand(async () => await ReprendreIciAsync());
            PasserAuPalierCommand = new Prism.Commands.DelegateCommand<LigneCommandeSet>(PasserAuPalier);
            OuvrirInstancesLigneCommand = new Prism.Commands.DelegateCommand<LigneCommandeSet>(async l => await OuvrirInstancesLigneAsync(l));
            AnnoncerSelectionCommand = new Prism.Commands.DelegateCommand<string>(async d => await AnnoncerSelectionAsync(d));
            AgrandirVoletCommand = new Prism.Commands.DelegateCommand(() => VoletAgrandi = !VoletAgrandi);

            // The palier-signalling flag and the budget and rounding settings also come from
            // memorised values, written straight into fields.
            _signalerPaliers = LireSignalerPaliers();
            (_budgetJour, _arrondiJuste) = LireBudgetEtArrondi();
            ChargerDejaCommandeAsync();
            ChargerAPayerAsync();

            SupprimerPromoCommand = new Prism.Commands.DelegateCommand<PromotionGrossisteSet>(async pr => await SupprimerPromoAsync(pr));
            // Disabled during call mode. This depends on CanExecuteChanged being raised when
            // IsModeAppel changes.
            RafraichirCommand = new Prism.Commands.DelegateCommand(async () => await LoadSuggestionsAsync(), () => !IsModeAppel);
            EntrerModeAppelCommand = new Prism.Commands.DelegateCommand(async () => await EntrerModeAppelAsync());
            QuitterModeAppelCommand = new Prism.Commands.DelegateCommand(QuitterModeAppel);
            // Gated by CanAjouterProduitAppel, re-evaluated only when the command is told to raise
            // CanExecuteChanged.
            AjouterProduitAppelCommand = new Prism.Commands.DelegateCommand(async () => await AjouterProduitAppelAsync(), CanAjouterProduitAppel);
            BasculerDetailsCommand = new Prism.Commands.DelegateCommand(() => DetailsOuverts = !DetailsOuverts);
            RafraichirBesoinsCommand = new Prism.Commands.DelegateCommand(async () => await LoadBesoinsAsync());
            AjouterBesoinCommand = new Prism.Commands.DelegateCommand<BesoinManquantEntry>(AddManquantToOrder);
            OuvrirInstanceCommand = new Prism.Commands.DelegateCommand<BesoinManquantEntry>(OuvrirInstance);
            // A null entry sends instance id 0 to OuvrirInstanceId rather than skipping the call.
            OuvrirInstanceDeLaListeCommand = new Prism.Commands.DelegateCommand<InstanceManquanteEntry>(i => OuvrirInstanceId(i?.InstanceId ?? 0));
            OuvrirEntreeAchatCommand = new Prism.Commands.DelegateCommand<AchatFournisseurHistoEntry>(OuvrirEntreeAchat);
            BasculerBesoinCommandeCommand = new Prism.Commands.DelegateCommand<BesoinManquantEntry>(async b => await BasculerBesoinCommandeAsync(b));
            AjouterCommandeClientAuBonCommand = new Prism.Commands.DelegateCommand<CommandeClientEntry>(AddClientOrderToOrder);
            MarquerCommandeCommand = new Prism.Commands.DelegateCommand<CommandeClientEntry>(async c => await SetClientStatutAsync(c, StatutCommandeClient.Commande));
            MarquerLivreCommand = new Prism.Commands.DelegateCommand<CommandeClientEntry>(async c => await SetClientStatutAsync(c, StatutCommandeClient.Livre));
            AnnulerCommandeClientCommand = new Prism.Commands.DelegateCommand<CommandeClientEntry>(async c => await SetClientStatutAsync(c, StatutCommandeClient.Annule));

            // On any change, every row is visited, so the cost grows with the row count. ??=
            // attaches the shared commands only where a row has none, leaving commands already set
            // on a row untouched.
            Lignes.CollectionChanged += (s, e) =>
            {
                foreach (var ligne in Lignes)
                {
                    ligne.OuvrirInstancesCommand ??= OuvrirInstancesLigneCommand;
                    ligne.OuvrirUneInstanceCommand ??= OuvrirInstanceDeLaListeCommand;
                }
            };
            // Both lists feed HasManquants, HasCommandesClients and AucunBesoin, so a change in
            // either re-raises all three.
            ManquantsInstances.CollectionChanged += (s, e) => RaiseBesoinsVisibility();
            CommandesClients.CollectionChanged += (s, e) => RaiseBesoinsVisibility();
            HistoriqueFournisseur.CollectionChanged += (s, e) => RaisePropertyChanged(nameof(HasHistorique));
            RotationSaisonniere.CollectionChanged += (s, e) => RaisePropertyChanged(nameof(HasRotationSaisonniere));
        }

        private void RaiseBesoinsVisibility()
        {
            RaisePropertyChanged(nameof(HasManquants));
            RaisePropertyChanged(nameof(HasCommandesClients));
            RaisePropertyChanged(nameof(AucunBesoin));
        }

        public bool HasManquants => ManquantsInstances.Count > 0;

        public bool ManquantsCommandes
        {
            get => _manquantsCommandes;
            set
            {
                // SetProperty returns false when the value is unchanged. Re-setting the same value
                // therefore raises nothing and triggers no reload.
                if (!SetProperty(ref _manquantsCommandes, value))
                    return;
                RaisePropertyChanged(nameof(TitreSectionManquants));
                RaisePropertyChanged(nameof(LibelleActionManquant));
                // The section title and action label depend on this flag, and the list is reloaded
                // in the background after the switch.
                _ = LoadBesoinsAsync();
            }
        }

        public string TitreSectionManquants => ManquantsCommandes ? "Produits commandés" : "Manquants des instances";

        public string LibelleActionManquant => ManquantsCommandes ? "↩ Pas commandé" : "✓ Commandé";

        public bool HasCommandesClients => CommandesClients.Count > 0;

        /// <summary>
        /// True only when both lists are empty and the commanded view is off. In the commanded
        /// view, an empty list never counts as having no needs.
        /// </summary>
        public bool AucunBesoin => !HasManquants && !HasCommandesClients && !ManquantsCommandes;

        /// <summary>
        /// Can only be changed from inside the class. Bindings can watch it to notice row edits
        /// that Lignes itself does not report.
        /// </summary>
        public int VersionLignes
        {
            get => _versionLignes;
            private set => SetProperty(ref _versionLignes, value);
        }

        public Prism.Commands.DelegateCommand ValiderCommand { get; }
        public Prism.Commands.DelegateCommand RafraichirCommand { get; }

        public int NbAutresGrossistes
        {
            get => _nbAutresGrossistes;
            private set
            {
                // The info text is recomputed only when the count actually changes.
                if (SetProperty(ref _nbAutresGrossistes, value))
                    RaisePropertyChanged(nameof(AutresGrossistesInfo));
            }
        }

        /// <summary>
        /// A count of 3 yields "3 ligne(s) prévue(s) chez d'autres grossistes…". A count of 0
        /// yields null, which the view can use to hide the message.
        /// </summary>
        public string? AutresGrossistesInfo => _nbAutresGrossistes > 0
            ? $"{_nbAutresGrossistes} ligne(s) prévue(s) chez d'autres grossistes ne sont pas sur cette feuille."
            : null;

        public Prism.Commands.DelegateCommand ReprendreIciCommand { get; }
    }
}
