using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Produits.Lots;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DalvoNo.Modules.Stock.LigneEntrees
{
    public class LigneEntreesViewModel : EntityViewModel<LigneEntreeSet>
    {
        private CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>> _produitsLoader;

        public AppCommand<LigneEntreeSet> PreviewBarecodeCommand { get; }
        public AppCommand<LigneEntreeSet> PrintBarecodeCommand { get; }
        public AppCommand<LigneEntreeSet> PreviewVracBarecodeCommand { get; }
        public AppCommand<LigneEntreeSet> PrintVracBarecodeCommand { get; }

        public bool PeutTransfererVersEntree =>
            EntreeSet is DalvoNo.Models.EntreeFournisseurSet entree
            && !entree.IsRemiseFinanciere
            && Stock.EntreesFournisseurs.Transfert.TransfertLigneEntree.Autorise();

        public AppCommand<LigneEntreeSet> TransfererVersEntreeCommand { get; }

        public bool ColonnesBonusVisibles => BonusApplicable;

        /// <summary>Le type (UG/QU) et la valeur du bonus ont du sens sur les entrées fournisseur et
        /// échange reçu. Ailleurs on les neutralise.</summary>
        private bool BonusApplicable => BonusApplicableSur(EntreeSet);

        /// <summary>Le PPA dérive du PV dès que le prix de vente est posé, <b>à moins</b> que l'entrée
        /// soit une entrée fournisseur.</summary>
        public static bool PrixHtSuitPrixVente(EntreeSet entete) => entete is not EntreeFournisseurSet;

        /// <summary>Le prix d'achat se saisit sur les entrées fournisseur et de régularisation.</summary>
        public static bool PrixHtSaisissableSur(EntreeSet entete) =>
            entete is EntreeFournisseurSet or EntreeRegularisationSet;

        /// <summary>Le prix de vente devient le prix d'achat : seulement quand le prix d'achat suit le
        /// PV ET qu'il n'est pas saisissable ou pas encore saisi.</summary>
        public static bool PropagerPrixVenteVersPrixHt(EntreeSet entete, decimal prixHtActuel) =>
            PrixHtSuitPrixVente(entete) && (!PrixHtSaisissableSur(entete) || prixHtActuel == 0);

        public static bool BonusApplicableSur(EntreeSet entete) =>
            entete is null || entete is EntreeFournisseurSet or EntreesEchangeRecuSet;

        /// <summary>Ré-applique le domaine du bonus à la ligne courante (changement d'entête ou de ligne).</summary>
        private void SynchroniserVisibiliteBonus()
        {
            // Lines follow the entry type; with no header, bonus stays applicable.
            if (Entity is not null) Entity.IsBonusVisible = BonusApplicable;
        }

        public ObservableCollection<ForeignKeyEntity<Guid>> Produits
        {
            get
            {
                _produitsLoader.EnsureLoaded();
                return _produitsLoader.Collection;
            }
        }

        private SortedDictionary<int, string> order;

        public SortedDictionary<int, string> Order
        {
            get => order;
            set => SetProperty(ref order, value);
        }

        /// <summary>Historique des derniers achats du produit (alimenté par la sélection du produit sur la ligne).</summary>
        public ObservableCollection<AchatHistoriqueDto> HistoriqueAchats { get; }

        private bool isHistoriqueVisible;
        public bool IsHistoriqueVisible
        {
            get => isHistoriqueVisible;
            set => SetProperty(ref isHistoriqueVisible, value);
        }

        /// <summary>Paramètre métier (Configurations/Paramètres) lu depuis le cache statique.</summary>
        private static decimal MargeFaibleRatio => Configurations.Parametres.Services.ParametresCache.Current.MargeFaibleRatio;

        private decimal suggestedMargePourcent;
        /// <summary>Marge suggérée (% décimal) = médiane des marges des achats fournisseur du produit.
        /// Les dons sont exclus du calcul.</summary>
        public decimal SuggestedMargePourcent
        {
            get => suggestedMargePourcent;
            private set { if (SetProperty(ref suggestedMargePourcent, value)) RaisePropertyChanged(nameof(SuggestedMargeStr)); }
        }

        public string SuggestedMargeStr => $"{SuggestedMargePourcent * 100:0.#} %";

        private decimal suggestedPrixVente;
        /// <summary>PV suggéré = prix HT × (1 + marge médiane) + SHP</summary>
        public decimal SuggestedPrixVente
        {
            get => suggestedPrixVente;
            private set { if (SetProperty(ref suggestedPrixVente, value)) RaisePropertyChanged(nameof(SuggestedPrixVenteStr)); }
        }

        public string SuggestedPrixVenteStr => $"{SuggestedPrixVente:0.00}";

        private bool hasSuggestedPrix;
        public bool HasSuggestedPrix
        {
            get => hasSuggestedPrix;
            private set => SetProperty(ref hasSuggestedPrix, value);
        }

        private bool isSuggestionVisible;
        public bool IsSuggestionVisible
        {
            get => isSuggestionVisible;
            private set => SetProperty(ref isSuggestionVisible, value);
        }

        private decimal prixStock;
        /// <summary>PV en stock (prix du dernier lot encore en quantité) — aligne la caisse sur le rayon</summary>
        public decimal PrixStock
        {
            get => prixStock;
            private set { if (SetProperty(ref prixStock, value)) RaisePropertyChanged(nameof(PrixStockStr)); }
        }

        public string PrixStockStr => $"{PrixStock:0.00}";

        private bool hasPrixStock;
        public bool HasPrixStock
        {
            get => hasPrixStock;
            private set => SetProperty(ref hasPrixStock, value);
        }

        /// <summary>Applique la marge suggérée à la ligne</summary>
        public AppCommand AppliquerMargeSuggereeCommand { get; }

        /// <summary>Aligne le PV de la ligne sur le PV en stock (dernier lot encore en quantité)</summary>
        public AppCommand AlignerPrixStockCommand { get; }

        public event EventHandler? TotalsUpdated;

        /// <summary>Efface l'historique et la suggestion ; un chargement en cours est annulé.</summary>
        private void ClearHistoriqueAchats()
        {
            // Croisé avec le chargement async (clic précédent) : l'annuler et effacer.
            _historiqueCts?.Cancel();
            // Run on the UI thread because the bound collection and properties are changed here.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                HistoriqueAchats.Clear();
                IsHistoriqueVisible = false;
                IsSuggestionVisible = false;
                HasSuggestedPrix = false;
                SuggestedMargePourcent = 0m;
                HasPrixStock = false;
                PrixStock = 0m;
                // L'alerte dépend de la suggestion : sans suggestion, l'indicateur de ligne se remet à zéro.
                if (Entity is not null) Entity.IsMargeFaible = false;
            });
        }

        private void ComputeSuggestionFromHistory()
        {
            // Les dons ne forment pas une base de marge : on les retire du calcul pour ne pas
            // écraser la médiane des achats fournisseur.
            var lignes = HistoriqueAchats.Where(h => h.EstFournisseur).Select(h => h.MargePourcent).ToList();
            // No suggestion without supplier purchases in the history, or outside a supplier
            // entry.
            if (lignes.Count == 0 || EntreeSet is not EntreeFournisseurSet)
            {
                // Pas de suggestion hors entrée fournisseur.
                IsSuggestionVisible = false;
                SuggestedMargePourcent = 0m;
            }
            else
            {
                var orderedL = lignes.OrderBy(m => m).ToList();
                var n = orderedL.Count;
                // Median of supplier margins: for 0.20, 0.30, 0.50 it is 0.30; for 0.20, 0.30,
                // 0.40, 0.50 it is (0.30 + 0.40) / 2 = 0.35.
                SuggestedMargePourcent = n % 2 == 1
                    ? orderedL[n / 2]
                    : (orderedL[n / 2 - 1] + orderedL[n / 2]) / 2m;
                IsSuggestionVisible = true;
            }

            // Prix en stock : prix du premier achat de l'historique (le plus récent) encore en quantité.
            var stock = EntreeSet is EntreeFournisseurSet
                ? HistoriqueAchats.FirstOrDefault(h => h.Qte > 0m)
                : null;
            HasPrixStock = stock is not null;
            PrixStock = stock?.PrixVente ?? 0m;

            RecomputeSuggestion();
        }

        private void RecomputeSuggestion()
        {
            if (Entity is null || !IsSuggestionVisible || !Entity.IsParapharmacie)
            {
                HasSuggestedPrix = false;
                if (Entity is not null) Entity.IsMargeFaible = false;
                return;
            }

            // Suggested PV = PrixHt × (1 + median) + SHP, e.g. 10.00 × 1.30 + 0.50 = 13.50.
            var ppaSuggere = Entity.PrixHt * (1m + SuggestedMargePourcent);
            SuggestedPrixVente = Math.Round(ppaSuggere + Entity.Shp, 2);
            // With no purchase price the computed PV is only the SHP, so it is not offered.
            HasSuggestedPrix = Entity.PrixHt > 0m;

            // Alerte « marge théorique < ratio × marge médiane ».
            Entity.IsMargeFaible = Entity.PrixHt > 0m && Entity.MargeTheoriquePourcent < SuggestedMargePourcent * MargeFaibleRatio;
        }

        private void AppliquerMargeSuggeree()
        {
            if (Entity is null || !IsSuggestionVisible)
                return;

            // Le PPA se met ensuite à jour via EntityPropertyChangedHandler
            Entity.MargeTheoriquePourcent = SuggestedMargePourcent;
        }

        private void AlignerPrixStock()
        {
            if (Entity is null || !HasPrixStock)
                return;

            Entity.PrixVente = PrixStock;
        }

        public DalvoNo.Core.DataAccess.Repository<ProduitSet, Guid> _produitsRepository { get; }
        public IPrintPreviewService PrintPreviewService { get; }

        private bool focusInDesignation;
        public bool FocusInDesignation
        {
            get => focusInDesignation;
            set => SetProperty(ref focusInDesignation, value);
        }

        private string? focusFieldName;
        public string? FocusFieldName
        {
            get => focusFieldName;
            set => SetProperty(ref focusFieldName, value);
        }

        private async Task SupprimerAvecGardeAsync(DalvoNo.Core.Abstractions.IPKable<int>? ligne)
        {
            if (ligne is null) return;

            // Un lot déjà vendu (des sorties lui sont rattachées) ne se supprime pas : ce serait
            // supprimer les ventes.
            var sorties = await _ligneEntreeRepository.CompterSortiesDuLotAsync(ligne.Id);
            if (sorties > 0)
            {
                _dialogService.ShowWarning(
                    $"Ce lot a déjà été vendu ({sorties} ligne{(sorties > 1 ? "s" : string.Empty)} de sortie) : " +
                    "il ne peut pas être supprimé, sinon les ventes correspondantes perdraient leur origine." +
                    "\n\nPour corriger une erreur de saisie, modifiez la ligne plutôt que de la supprimer.",
                    "Suppression impossible");
                return;
            }

            _dialogService.ShowConfirmation(
                "Confirmez vous la suppression?",
                "Supprimer la ligne",
                async resultat =>
                {
                    if (resultat.Result == ButtonResult.OK)
                        await DeleteActionAsync(ligne);
                });
        }

        private async Task TransfererVersEntreeAsync(LigneEntreeSet? ligne)
        {
            if (ligne is null || ligne.Id <= 0 || EntreeSet is null) return;

            await Stock.EntreesFournisseurs.Transfert.TransfertLigneEntree.OuvrirAsync(
                _dialogService,
                ligne.Id,
                EntreeSet.Id,
                async lignesDeplacees =>
                {
                    // La ligne en cours d'édition est partie ailleurs : on repart sur une nouvelle ligne.
                    if (Entity is not null && lignesDeplacees.Contains(Entity.Id))
                        NouveauCommand.Execute();
                    RefreshCommand.Execute();
                    await RaiseUpdateTotalsOnEntity(EntreeSet!);
                });
        }

        private async Task AfterValiderNouveauHandlerAsync(object? sender, EventArgs e)
        {
            if (sender is LigneEntreeSet nouvelle)
            {
                // Notifications are fire-and-forget so saving the line does not wait on them.
                _ = Modules.Core.Notifications.NotifierRegles.PourEntreeAsync(new[] { nouvelle });
                _ = Modules.Core.Notifications.NotifierRegles.PourMargesEntreeAsync(new[] { nouvelle.Id });
            }

            // Un inventaire ouvert : le stock créé par la ligne est marqué inventorié.
            if (!_inventaireRepository.Any(inventaire => inventaire.DateCloture == null))
                return;
            if (sender is not LigneEntreeSet ligneEntree)
                return;

            var stock = await _stockRepository.GetFirstOrDefaultAsync(
                s => s.LigneEntreeSetId == ligneEntree.Id && s.DepotSetId == Configurations.Depots.DepotsCache.PrincipalId);
            if (stock is null)
                return;

            stock.IsInventoried = true;
            await _stockRepository.UpdateAsync(stock);
        }

        private void AfterUpdateHandler(object? sender, EventArgs e)
        {
            if (Entity is null) return;
            // LastQte records the saved quantity after each update.
            Entity.LastQte = Entity.Qte;
            _ = ChargerMargeMinimumAsync(Entity, Entity.ProduitId);
        }

        private readonly Repository<InventairesSet> _inventaireRepository;
        private readonly Modules.Produits.Lots.StockRepository _stockRepository;
        private readonly LigneEntreeRepository _ligneEntreeRepository;
        private readonly IDialogService _dialogService;
        private const int HistoriqueTopCount = 50;
        private CancellationTokenSource? _historiqueCts;

        /// <summary>Accès direct au DbContext (flags produit, marges, schéma des colonnes).</summary>
        private readonly Func<Microsoft.EntityFrameworkCore.DbContext> _dbContextFactory;

        /// <summary>Vrai pendant la synchronisation des flags depuis le produit : ces changements ne
        /// sont pas des changements utilisateur à persister.</summary>
        private bool _loadingProduitFlags;

        /// <summary>Enregistrements en ligne en attente, par identifiant de ligne.</summary>
        private readonly Dictionary<int, CancellationTokenSource> _enregistrementsEnLigne = new();

        public LigneEntreesViewModel(
            IDialogService dialogService,
            IPrintPreviewService printPreviewService,
            Repository<ProduitSet, Guid> produitsRepository,
            Repository<InventairesSet> inventaireRepository,
            Modules.Produits.Lots.StockRepository stockRepository,
            LigneEntreeRepository ligneEntreeRepository,
            Func<Microsoft.EntityFrameworkCore.DbContext> dbContextFactory
            )
            : base(ligneEntreeRepository, l => l.Id)
        {
            _dialogService = dialogService;
            PreviewBarecodeCommand = new AppCommand<LigneEntreeSet>(PreviewBarcodeAction);
            PrintBarecodeCommand = new AppCommand<LigneEntreeSet>(PrintBarcodeAction);
            PreviewVracBarecodeCommand = new AppCommand<LigneEntreeSet>(le => PrintOuApercuVrac(le, true));
            PrintVracBarecodeCommand = new AppCommand<LigneEntreeSet>(le => PrintOuApercuVrac(le, false));
            TransfererVersEntreeCommand = new AppCommand<LigneEntreeSet>(async l => await TransfererVersEntreeAsync(l));
            AfterValiderNouveau += async (s, e) => await AfterValiderNouveauHandlerAsync(s, e);
            AfterUpdate += AfterUpdateHandler;
            // Only the lines of the header shown (EntreeSet) are listed: none before a header is
            // saved, so a new entry never lists the lines of other entries.
            RefreshPredicate = l => l.EntreeId == (EntreeSet == null ? 0 : EntreeSet.Id);
            // La désignation des lignes (NomCommercial, non stocké) se lit sur leur produit.
            Includs = new[] { nameof(LigneEntreeSet.Produit) };
            RefreshCommand.Execute();

            DeleteCommand = new AppCommand<DalvoNo.Core.Abstractions.IPKable<int>?>(async l => await SupprimerAvecGardeAsync(l));
            _produitsRepository = produitsRepository;
            PrintPreviewService = printPreviewService;

            Entities.CollectionChanged += async (s, e) => await EntitiesCollectionChangedHandlerAsync(s, e);

            _produitsLoader = new CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>>(
                new ObservableCollection<ForeignKeyEntity<Guid>>(),
                async () => await _produitsRepository.GetAllBasicAsync(
                    iQueriable => iQueriable.OrderBy(p => p.NomCommercial),
                    searchPropNames: new[] { nameof(ProduitSet.NomCommercial), nameof(SPMedicament.Generic), nameof(ProduitSet.CodeBarre), nameof(SPMedicament.CodeCNAS) }
                )
            );
            _produitsLoader.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>>.IsLoaded))
                    RaisePropertyChanged(nameof(Produits));
            };

            PropertyChanged += async (s, e) => await EntityChangedHandler(s, e);
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Entity))
                    SynchroniserVisibiliteBonus();
            };

            _inventaireRepository = inventaireRepository;
            _stockRepository = stockRepository;
            _ligneEntreeRepository = ligneEntreeRepository;
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

            // Suggestion d'après l'historique des achats (parapharmacies uniquement)
            HistoriqueAchats = new ObservableCollection<AchatHistoriqueDto>();
            AppliquerMargeSuggereeCommand = new AppCommand(AppliquerMargeSuggeree);
            AlignerPrixStockCommand = new AppCommand(AlignerPrixStock);
        }

        private DalvoNo.Models.EntreeSet? entreeSet;
        public DalvoNo.Models.EntreeSet? EntreeSet
        {
            get => entreeSet;
            set
            {
                // Unsubscribing from the previous header before switching avoids handlers piling
                // up and keeps reacting only to the current entry's type changes.
                if (entreeSet is not null) entreeSet.PropertyChanged -= EntreeSetPropertyChangedHandler;
                SetProperty(ref entreeSet, value);
                if (entreeSet is not null) entreeSet.PropertyChanged += EntreeSetPropertyChangedHandler;
                // Bonus visibility and the transfer rule depend on the entry type, so they are
                // refreshed with every header change.
                SynchroniserVisibiliteBonus();
                RaisePropertyChanged(nameof(ColonnesBonusVisibles));
                RaisePropertyChanged(nameof(PeutTransfererVersEntree));
            }
        }

        // Le type d'entrée change : le signalement des lignes non justifiées est recalculé.
        private async void EntreeSetPropertyChangedHandler(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DalvoNo.Models.EntreeSet.TypeEntree))
                await SignalerBlNonJustifiesAsync();
        }

        private int _nbLignesBlNonJustifiees;
        /// <summary>Nombre de lignes non justifiées pour le BL affiché.</summary>
        public int NbLignesBlNonJustifiees
        {
            get => _nbLignesBlNonJustifiees;
            private set => SetProperty(ref _nbLignesBlNonJustifiees, value);
        }
        private int _jetonBlNonJustifies;

        /// <summary>Signale, sur un BL, les lignes dont le produit n'a pas été facturé.</summary>
        private async Task SignalerBlNonJustifiesAsync()
        {
            // Each call takes a new token; a call that finishes after a newer one returns before
            // writing flags, so an older result never overwrites a newer one.
            var jeton = ++_jetonBlNonJustifies;
            try
            {
                var lignes = ProjectedEntities.OfType<LigneEntreeSet>().ToList();
                var surBl = BlNonJustifie.Actif && EntreeSet is not null
                    && BlNonJustifie.EntreeSurBl(EntreeSet.TypeEntree, EntreeSet.Observation);
                // Une seule requête pour l'ensemble des produits du bon.
                HashSet<Guid>? justifies = null;
                if (surBl && lignes.Count > 0)
                {
                    justifies = await _ligneEntreeRepository
                        .ProduitsFacturesAsync(lignes.Select(l => l.ProduitId).Distinct().ToList());
                    // Stale result: a newer call or a Reset bumped the token while the query ran.
                    if (jeton != _jetonBlNonJustifies) return; // un changement plus récent a suivi
                }
                foreach (var e in lignes)
                    e.IsBlNonJustifie = surBl && !justifies!.Contains(e.ProduitId);
                NbLignesBlNonJustifiees = lignes.Count(l => l.IsBlNonJustifie);
            }
            catch
            {
                // informatif : jamais bloquant
            }
        }

        /// <summary>
        /// Les totaux d'entête sont calculés depuis les lignes : chaque changement de ligne relance ce calcul.
        /// </summary>
        private async Task EntitiesCollectionChangedHandlerAsync(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    // Rechargement des lignes : le signal appartient à la génération qui repart
                    _jetonBlNonJustifies++;
                    NbLignesBlNonJustifiees = 0;
                    break;
                // The handler is async void from the CollectionChanged subscription, so only
                // ScheduleTotalsRecompute's debounce keeps a burst of added lines to a single
                // totals read.
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    foreach (var newLigne in e.NewItems!.OfType<LigneEntreeSet>())
                    {
                        newLigne.PropertyChanged += OnLigneEntreePropertyChangedAsync;
                        ScheduleTotalsRecompute(newLigne.EntreeId);
                    }
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    foreach (var oldLigne in e.OldItems!.OfType<LigneEntreeSet>())
                    {
                        oldLigne.PropertyChanged -= OnLigneEntreePropertyChangedAsync;
                        // maj totaux NET/marge sur entet
                        await _repository.DeleteAsync(oldLigne); // delete in repo due to the recalculations
                        ScheduleTotalsRecompute(oldLigne.EntreeId);
                    }
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    foreach (var ligne in e.NewItems!.OfType<LigneEntreeSet>())
                        ScheduleTotalsRecompute(ligne.EntreeId);
                    break;
            }
        }

        private CancellationTokenSource? _totalsCts;

        /// <summary>
        /// Only the latest call survives: each call cancels the previous token, so five quick
        /// changes within 60 ms produce one database read and one TotalsUpdated event.
        /// </summary>
        private async void ScheduleTotalsRecompute(int entreeId)
        {
            _totalsCts?.Cancel();
            var cts = new CancellationTokenSource();
            _totalsCts = cts;
            try
            {
                // Anti-rebond : un seul recalcul pour une rafale de changements de lignes.
                await Task.Delay(60);
                if (cts.IsCancellationRequested) return;
                var ligneEntrees = await _repository.GetAllAsync(l => l.EntreeId == entreeId);
                // Hors domaine du bonus : bonus et remises remis à zéro en base, formules recalculées.
                if (!BonusApplicable)
                    foreach (var l in ligneEntrees)
                    {
                        // Lines already at zero are skipped so no update is written for them.
                        if (l.ValeurBonus == 0m && l.Remise == 0m && l.TotalRemise == 0m) continue; // porteuses propres
                        l.ValeurBonus = 0m;
                        l.Remise = 0m;
                        l.TotalRemise = 0m;
                        l.Net = LigneEntreeUpdater.Formules["Net"](l);
                        l.MargeReelle = LigneEntreeUpdater.Formules["MargeReelle"](l);
                        l.MargeReellePourcent = LigneEntreeUpdater.Formules["MargeReellePourcent"](l);
                        l.TotalNet = LigneEntreeUpdater.Formules["TotalNet"](l);
                        l.TotalMargeReelle = LigneEntreeUpdater.Formules["TotalMargeReelle"](l);
                        await _repository.UpdateAsync(l);
                    }
                // A newer recompute may have started while the cleanup awaited; only the surviving
                // one publishes totals, so the header never shows an older result after a newer
                // one.
                if (!cts.IsCancellationRequested)
                {
                    TotalsUpdated?.Invoke(ligneEntrees, EventArgs.Empty);
                    await SignalerBlNonJustifiesAsync();
                }
            }
            catch
            {
                // Le total rafraîchit au prochain changement utile
            }
        }

        internal static readonly System.Collections.Generic.IReadOnlySet<string> ChampsEditablesEnLigne =
            new System.Collections.Generic.HashSet<string>
            {
                nameof(LigneEntreeSet.Qte), nameof(LigneEntreeSet.PrixHt), nameof(LigneEntreeSet.Shp), nameof(LigneEntreeSet.Tva),
                nameof(LigneEntreeSet.Ppa), nameof(LigneEntreeSet.PrixVente),
                nameof(LigneEntreeSet.TypeBonus), nameof(LigneEntreeSet.ValeurBonus), nameof(LigneEntreeSet.ValeurBonusSaisie),
                nameof(LigneEntreeSet.Lot), nameof(LigneEntreeSet.Expiration),
            };

        /// <summary>Délai d'accalmie avant l'enregistrement en ligne d'une ligne éditée dans la grille.</summary>
        internal static readonly TimeSpan AccalmieEnregistrementEnLigne = TimeSpan.FromMilliseconds(250);

        /// <summary>Propriétés écrites par la saisie en ligne : champs éditables + formules du
        /// LigneEntreeUpdater + traçabilité, moins STOCK/SORTIE (qui appartiennent à la vente).</summary>
        internal static IReadOnlySet<string> ColonnesEcritesEnLigne =>
            _colonnesEcritesEnLigne ??= new HashSet<string>(ChampsEditablesEnLigne
                .Concat(LigneEntreeUpdater.Formules.Keys)
                .Append(nameof(LigneEntreeSet.LastModifiedAt))
                .Append(nameof(LigneEntreeSet.LastModifiedBy))
                .Except(new[] { nameof(LigneEntreeSet.QteStock), nameof(LigneEntreeSet.QteSortie) }));
        private static IReadOnlySet<string>? _colonnesEcritesEnLigne;

        /// <summary>Écriture en ligne : propriétés EXCLUES de la mise à jour. L'ensemble est calculé une
        /// fois par session depuis le modèle d'EF Core.</summary>
        private string[] ColonnesNonEcritesEnLigne()
        {
            // The exclusion list depends only on the EF model, so it is built once from a
            // short-lived context and shared by every instance.
            if (_colonnesNonEcritesEnLigne is not null) return _colonnesNonEcritesEnLigne;
            using var db = _dbContextFactory();
            return _colonnesNonEcritesEnLigne = ColonnesNonEcrites(db.Model);
        }
        private static string[]? _colonnesNonEcritesEnLigne;

        /// <summary>Propriétés mappées de LigneEntreeSet que la saisie en ligne n'écrit pas (hors clé
        /// primaire et propriétés fantômes).</summary>
        internal static string[] ColonnesNonEcrites(Microsoft.EntityFrameworkCore.Metadata.IModel modele)
        {
            var ecrites = ColonnesEcritesEnLigne;
            // The primary key and shadow properties are left out of the exclusion list; everything
            // else not written inline is excluded.
            return modele.FindEntityType(typeof(LigneEntreeSet))!.GetProperties()
                .Where(p => !p.IsPrimaryKey() && !p.IsShadowProperty() && !ecrites.Contains(p.Name))
                .Select(p => p.Name)
                .ToArray();
        }

        /// <summary>Anti-rebond par ligne : une rafale de frappes ne produit qu'un enregistrement.</summary>
        private async void PlanifierEnregistrementEnLigne(LigneEntreeSet ligne)
        {
            if (_enregistrementsEnLigne.TryGetValue(ligne.Id, out var precedent))
                precedent.Cancel();
            var cts = new CancellationTokenSource();
            _enregistrementsEnLigne[ligne.Id] = cts;
            await Task.Delay(AccalmieEnregistrementEnLigne);
            // A later edit on the same line replaced this token and owns the pending save.
            if (cts.IsCancellationRequested) return;
            // The entry is removed before saving so a new edit during the save starts a fresh
            // delay instead of cancelling a token that no longer waits.
            _enregistrementsEnLigne.Remove(ligne.Id);
            try
            {
                await EnregistrerEnLigneAsync(ligne);
            }
            catch (Exception)
            {
                // un enregistrement en ligne ne doit jamais faire tomber l'écran
            }
        }

        /// <summary>Écrit seule une ligne éditée dans la grille, puis rafraîchit les totaux d'entête.</summary>
        private async Task EnregistrerEnLigneAsync(LigneEntreeSet ligne)
        {
            // The same bonus and inactive-product checks as full validation; on refusal the grid
            // is reloaded so the rejected inline value does not stay displayed as if saved.
            var erreur = BonusDomaine.ErreurLigne(ligne, BonusApplicable)
                ?? await _ligneEntreeRepository.RefusProduitInactifAsync(ligne.Id, ligne.ProduitId);
            if (erreur is not null)
            {
                _dialogService.ShowWarning(erreur, "Ligne d'entrée");
                RefreshCommand.Execute();
                return;
            }
            try
            {
                ligne.LastModifiedAt = DateTime.Now;
                // Only the editable fields, formula results and modification stamps are written;
                // every other mapped column is excluded so stock and sold quantities owned by
                // sales are never overwritten from a stale grid copy.
                await _repository.UpdateAsync(ligne, null, ColonnesNonEcritesEnLigne());
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                _dialogService.ShowWarning(
                    "Cette ligne a été modifiée ou supprimée depuis un autre poste." +
                    Environment.NewLine + Environment.NewLine +
                    "Votre modification n'a pas été enregistrée. La liste vient d'être rechargée : " +
                    "vérifiez la ligne avant de la ressaisir.",
                    "Ligne modifiée ailleurs");
                RefreshCommand.Execute();
                return;
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
            {
                _dialogService.ShowError(
                    "Cette ligne n'a pas pu être enregistrée : la base l'a refusée." +
                    Environment.NewLine + Environment.NewLine +
                    "(" + ex.GetBaseException().Message + ")",
                    "Ligne d'entrée");
                RefreshCommand.Execute();
                return;
            }
            var ligneEntrees = await _repository.GetAllAsync(l => l.EntreeId == ligne.EntreeId);
            TotalsUpdated?.Invoke(ligneEntrees, EventArgs.Empty);
        }

        private async void OnLigneEntreePropertyChangedAsync(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is LigneEntreeSet ligne && ligne.Id > 0 && e.PropertyName == nameof(LigneEntreeSet.Reclamation))
                await _repository.UpdateAsync(ligne);
        }

        private void PrintBarcodeAction(LigneEntreeSet ligneEntreeSet)
        {
            if (!CodeBarreAttribue(ligneEntreeSet)) return;
            PrintPreviewService.SendToPrinter(ligneEntreeSet, "Pharmacie");
        }

        /// <summary>Le code-barre est attribué à l'enregistrement de la ligne.</summary>
        private static bool CodeBarreAttribue(LigneEntreeSet? ligneEntreeSet)
        {
            // The barcode is assigned when the line is saved, so an unsaved line has none to
            // print.
            if (ligneEntreeSet is not null && !string.IsNullOrWhiteSpace(ligneEntreeSet.CodeBarre)) return true;
            System.Windows.MessageBox.Show(
                "Ce lot n'a pas encore de code-barre : validez d'abord la ligne d'entrée.",
                "Étiquette", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }

        /// <summary>Étiquette VRAC : article + code-barre préfixé « V » + « /U », prix unitaire vrac.</summary>
        private void PrintOuApercuVrac(LigneEntreeSet? ligneEntreeSet, bool apercu)
        {
            if (ligneEntreeSet is null) return;
            // A vrac label needs the vrac flag and a positive unit price.
            if (!ligneEntreeSet.IsVrac || ligneEntreeSet.PrixVrac <= 0m)
            {
                System.Windows.MessageBox.Show(
                    "Cochez d'abord « Vrac » et saisissez le « Prix/U vrac » sur cette ligne d'entrée.",
                    "Étiquette vrac", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            var ticket = new VracBarcodeTicket
            {
                NomCommercial = (ligneEntreeSet.NomCommercial ?? string.Empty) + " (vrac · /U)",
                CodeBarre = "V" + ligneEntreeSet.CodeBarre,
                PrixVente = ligneEntreeSet.PrixVrac,
                Qte = 1m,
                Expiration = ligneEntreeSet.Expiration,
            };
            if (apercu) PrintPreviewService.Show(ticket, "Étiquette vrac");
            else PrintPreviewService.SendToPrinter(ticket, "Pharmacie");
        }

        private async Task EntityChangedHandler(object? s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EntityViewModel<LigneEntreeSet, int>.Entity))
                await EntityPropertyChangedHandler(Entity, new(nameof(LigneEntreeSet.ProduitId)));
        }

        private void PreviewBarcodeAction(LigneEntreeSet ligneEntreeSet)
        {
            if (!CodeBarreAttribue(ligneEntreeSet)) return;
            PrintPreviewService.Show(ligneEntreeSet, "Document");
        }

        /// <summary>
        /// Horodate la modification ; le bonus est neutralisé hors de son domaine.
        /// </summary>
        private void BeforeValiderUpdateHandler(object? sender, EventArgs e)
        {
            Entity.LastModifiedAt = DateTime.Now;
            if (!BonusApplicable)
                Entity.ValeurBonus = 0;
        }

        private void BeforeValiderNouveauHandler(object? sender, EventArgs e)
        {
            Entity.CreatedAt = DateTime.Now;
            Entity.LastModifiedAt = DateTime.Now;
            if (!BonusApplicable)
                Entity.ValeurBonus = 0;
        }

        private DalvoNo.Modules.Produits.Marges.MargesRepository RepoMarges =>
            new(() => (AppDbContext)_dbContextFactory());

        private async Task ChargerMargeMinimumAsync(LigneEntreeSet ligne, Guid produitId)
        {
            if (ligne is null) return;
            decimal? minimum = null;
            try { if (produitId != Guid.Empty) minimum = await RepoMarges.GetMinimumAsync(produitId); }
            catch { /* sans marge min, le verdict reste « non évaluable » */ }
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // The minimum is applied only if the same line and product are still current once
                // the query returns.
                if (ligne != Entity || ligne.ProduitId != produitId) return; // ligne ou produit changés
                ligne.MargeMinimum = minimum;
                RecalculerMargeMinimum();
            });
        }

        /// <summary>Verdict « sous la marge minimum » — seulement sur une entrée fournisseur.</summary>
        private void RecalculerMargeMinimum()
        {
            if (Entity is null) return;
            // Only on a supplier entry with a positive minimum and a purchase price; a missing
            // minimum gives no verdict.
            Entity.IsSousMargeMinimum = EntreeSet is EntreeFournisseurSet && Entity.MargeMinimum is > 0m and var m
                && Entity.PrixHt > 0m && Entity.MargeTheoriquePourcent < m;
        }

        /// <summary>Applique l'ordre des colonnes propre au fournisseur.</summary>
        public async Task ApplyFournisseurColumnOrderAsync(Guid fournisseurId)
        {
            try
            {
                // An empty supplier id leaves the current column order unchanged.
                if (fournisseurId == Guid.Empty) return;
                using var db = _dbContextFactory();
                var row = await db.Set<FournisseurSet>().AsNoTracking()
                    .Where(x => x.Id == fournisseurId)
                    .Select(x => new { x.OrdreQte, x.OrdreShpOrTva, x.OrdreLot, x.OrdrePpa, x.OrdreExp, x.OrdrePrixHt, x.OrdreUg })
                    .FirstOrDefaultAsync();
                if (row is null) return;
                System.Collections.Generic.SortedDictionary<int, string> nouvelOrdre = new();
                var cols = new (char pos, string[] props)[]
                {
                    (row.OrdreQte, new[] { nameof(LigneEntreeSet.Qte) }),
                    (row.OrdreShpOrTva, new[] { "ShpTva"}),
                    (row.OrdreLot, new[] { nameof(LigneEntreeSet.Lot) }),
                    (row.OrdrePpa, new[] { nameof(LigneEntreeSet.Ppa) }),
                    (row.OrdreExp, new[] { nameof(LigneEntreeSet.Expiration) }),
                    (row.OrdrePrixHt, new[] { nameof(LigneEntreeSet.PrixHt) }),
                    (row.OrdreUg, new[] { nameof(LigneEntreeSet.TypeBonus), nameof(LigneEntreeSet.ValeurBonus) })
                };
                int f = 0;
                // Columns are ordered by the supplier's position characters; the bonus position
                // places both bonus columns next to each other, so indices stay contiguous from 0.
                foreach (var (_, props) in cols.OrderBy(c => c.pos))
                    foreach (var p in props) nouvelOrdre[f++] = p;

                System.Windows.Application.Current?.Dispatcher.Invoke(() => Order = nouvelOrdre);
            }
            catch
            {
                // si la lecture échoue, on ne touche pas l'ordre actuel
            }
        }

        public override async Task EntityPropertyChangedHandler(object? sender, PropertyChangedEventArgs e)
        {
            // Every exception from the handling is swallowed, because this runs from
            // property-change events.
            try { await EntityPropertyChangedCoeurAsync(sender, e); }
            catch (Exception) { /* surface d'événements, jamais une erreur isolée */ }
        }

        private async Task EntityPropertyChangedCoeurAsync(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is LigneEntreeSet ligne)
            {
                // Editing the theoretical margin sets PPA = PrixHt × (1 + marge), e.g. 10.00 ×
                // 1.25 = 12.50; skipped while the updater recalculates so its own writes do not
                // loop back, and when PrixHt is zero.
                if (e.PropertyName == nameof(LigneEntreeSet.MargeTheoriquePourcent) && ligne == Entity && !LigneEntreeUpdater.Instance.IsUpdating && ligne.PrixHt != 0)
                    ligne.Ppa = Math.Round(ligne.PrixHt * (1 + ligne.MargeTheoriquePourcent), 2);

                // PV saisi en entrée fournisseur → PPA = PV − SHP
                if (e.PropertyName == nameof(LigneEntreeSet.PrixVente)
                    && ligne == Entity
                    && EntreeSet is EntreeFournisseurSet
                    && !LigneEntreeUpdater.Instance.IsUpdating)
                    ligne.Ppa = Math.Round(ligne.PrixVente - ligne.Shp, 2);

                // PV saisi là où le prix d'achat suit le prix de vente → prix d'achat = PV
                if (e.PropertyName == nameof(LigneEntreeSet.PrixVente) && EntreeSet is not null
                    && PropagerPrixVenteVersPrixHt(EntreeSet, ligne.PrixHt))
                {
                    ligne.PrixHt = ligne.PrixVente;
                }

                // Ligne éditée directement dans la grille : enregistrement en ligne différé
                if (ligne != Entity)
                {
                    if (ligne.Id > 0 && LigneEntreesViewModel.ChampsEditablesEnLigne.Contains(e.PropertyName!))
                    {
                        PlanifierEnregistrementEnLigne(ligne);
                    }
                }
            }

            if (sender == Entity && Entity != null && e.PropertyName == nameof(Entity.ProduitId))
            {
                if (Entity.ProduitId != Guid.Empty)
                {
                    var produit = _produitsRepository.GetFirstOrDefault(p => p.Id == Entity.ProduitId);
                    Entity.IsShpVisible = produit is SPMedicament;
                    Entity.IsTvaVisible = produit is not null && produit is not SPMedicament;

                    // Parapharmacie : Expiration/Lot visibles selon les flags du produit.
                    _loadingProduitFlags = true;
                    try
                    {
                        if (produit is ParapharmacieSet p)
                        {
                            Entity.IsParapharmacie = true;
                            Entity.ProduitExpirable = p.Expirable;
                            Entity.ProduitGereLot = p.GereLot;
                            Entity.IsExpirationVisible = p.Expirable;
                            Entity.IsLotVisible = p.GereLot;
                            // A product that is not expirable or not lot-managed must not keep an
                            // expiry or lot on the line.
                            if (!p.Expirable) Entity.Expiration = null;
                            if (!p.GereLot) Entity.Lot = string.Empty;
                        }
                        else
                        {
                            Entity.IsParapharmacie = false;
                            Entity.IsExpirationVisible = true;
                            Entity.IsLotVisible = true;
                        }
                    }
                    finally { _loadingProduitFlags = false; }

                    // Historique des derniers achats : parapharmacies uniquement (sert à la suggestion de marge).
                    if (produit is ParapharmacieSet)
                        _ = LoadHistoriqueAchatsAsync(Entity.ProduitId);
                    else
                        ClearHistoriqueAchats();

                    // Marge minimum du produit
                    _ = ChargerMargeMinimumAsync(Entity, Entity.ProduitId);
                }
                else
                {
                    // Produit vidé : reset des flags visibilité (sinon colonne gardée affichée sur le produit précédent)
                    _loadingProduitFlags = true;
                    try
                    {
                        Entity.IsParapharmacie = false;
                        Entity.IsExpirationVisible = true;
                        Entity.IsLotVisible = true;
                    }
                    finally { _loadingProduitFlags = false; }
                    ClearHistoriqueAchats();
                    Entity.MargeMinimum = null;
                    Entity.IsSousMargeMinimum = false;
                }
            }

            // Bascule du flag Expirable / Gere lot depuis la fiche ligne Paraph → maj produit + visibilité colonnes
            if (sender == Entity && Entity != null && !_loadingProduitFlags && Entity.IsParapharmacie && Entity.ProduitId != Guid.Empty
                && (e.PropertyName == nameof(LigneEntreeSet.ProduitExpirable) || e.PropertyName == nameof(LigneEntreeSet.ProduitGereLot)))
            {
                // Visibilité colonne synchronisée tout de suite (retour immédiat utilisateur)
                Entity.IsExpirationVisible = Entity.ProduitExpirable;
                Entity.IsLotVisible = Entity.ProduitGereLot;
                if (!Entity.ProduitExpirable) Entity.Expiration = null;
                if (!Entity.ProduitGereLot) Entity.Lot = string.Empty;
                // Le flag appartient au produit : écrit directement via un contexte frais.
                await PersistParapharmacieFlagsAsync(Entity.ProduitId, Entity.ProduitExpirable, Entity.ProduitGereLot);
            }

            // Suggestion de marge/PV : recalcul sur changement de prix HT / TVA / SHP / marge
            if (sender == Entity && Entity is not null && IsSuggestionVisible)
            {
                if (e.PropertyName == nameof(LigneEntreeSet.PrixHt)
                 || e.PropertyName == nameof(LigneEntreeSet.Tva)
                 || e.PropertyName == nameof(LigneEntreeSet.Shp)
                 || e.PropertyName == nameof(LigneEntreeSet.MargeTheoriquePourcent))
                {
                    RecomputeSuggestion();
                }
            }

            // Verdict marge minimum : recalcul sur changement de prix HT ou de marge théorique
            if (sender == Entity && Entity is { MargeMinimum: not null }
                && (e.PropertyName == nameof(LigneEntreeSet.PrixHt)
                    || e.PropertyName == nameof(LigneEntreeSet.MargeTheoriquePourcent)))
                RecalculerMargeMinimum();
        }

        /// <summary>Écrit Expirable + GereLot sur la ParapharmacieSet du produitId via un DbContext frais.</summary>
        private async Task PersistParapharmacieFlagsAsync(Guid produitId, bool expirable, bool gereLot)
        {
            try
            {
                using var repo = _dbContextFactory();
                var p = await repo.Set<ParapharmacieSet>().FirstOrDefaultAsync(p => p.Id == produitId);
                if (p is not null && (p.Expirable != expirable || p.GereLot != gereLot))
                {
                    p.Expirable = expirable;
                    p.GereLot = gereLot;
                    await repo.SaveChangesAsync();
                }
            }
            catch { /* flag informationnel — jamais un blocage */ }
        }

        private async Task LoadHistoriqueAchatsAsync(Guid produitId)
        {
            // The previous product's load is cancelled so a slow earlier answer cannot fill the
            // history of the newly chosen product.
            _historiqueCts?.Cancel();
            _historiqueCts?.Dispose();
            _historiqueCts = new CancellationTokenSource();
            var cts = _historiqueCts;
            var ct = cts.Token;

            try
            {
                var ligneEntreeRepository = (LigneEntreeRepository)_repository;
                var rows = await ligneEntreeRepository.GetAchatHistoriqueAsync(produitId, HistoriqueTopCount, ct);
                // Checked again after the query in case another product was chosen meanwhile.
                if (ct.IsCancellationRequested) return;
                // Premier rang = dernier achat : repéré dans l'historique.
                if (rows.Count > 0) rows[0].IsLatest = true;
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    HistoriqueAchats.Clear();
                    foreach (var row in rows) HistoriqueAchats.Add(row);
                    IsHistoriqueVisible = HistoriqueAchats.Count > 0;
                    ComputeSuggestionFromHistory();
                });
            }
            catch (OperationCanceledException) { /* chargement annulé */ }
            catch { /* historique non bloquant : on ignore les erreurs de chargement */ }
        }

        public void FocusDesignation()
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // Toggling false then true forces a change notification even when focus is already
                // requested.
                FocusInDesignation = false;
                FocusInDesignation = true;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        public void FocusQte()
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // Resetting to null first makes a repeated request for the same field still
                // notify.
                FocusFieldName = null;
                FocusFieldName = nameof(LigneEntreeSet.Qte);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Validation de la ligne : bonus neutralisé hors domaine, refus d'un bonus invalide ou d'un
        /// produit inactif, puis enregistrement avec gestion des conflits et des refus de la base.
        /// </summary>
        protected override async Task ValiderIPKableAction(string[]? unchangedProps = null)
        {
            // Aucun bonus hors de son domaine.
            if (Entity is not null && !BonusApplicable)
                Entity.ValeurBonus = 0;
            if (Entity is not null)
            {
                // Bonus invalide, OU produit inactif.
                var erreur = BonusDomaine.ErreurLigne(Entity, BonusApplicable)
                    ?? await _ligneEntreeRepository.RefusProduitInactifAsync(Entity.Id, Entity.ProduitId);
                if (erreur is not null)
                {
                    System.Windows.MessageBox.Show(erreur, "Ligne d'entrée",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
            try
            {
                await base.ValiderIPKableAction(unchangedProps);
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                // Quelqu'un a déjà modifié (ou supprimé) la ligne ailleurs.
                _dialogService.ShowWarning(
                    "Cette ligne a été modifiée ou supprimée depuis un autre poste." +
                    Environment.NewLine + Environment.NewLine +
                    "Vos modifications n'ont pas été enregistrées. La liste vient d'être rechargée : " +
                    "vérifiez la ligne avant de la ressaisir.",
                    "Ligne modifiée ailleurs");
                RefreshCommand.Execute();
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
            {
                _dialogService.ShowError(
                    "Cette ligne n'a pas pu être enregistrée : la base l'a refusée." +
                    Environment.NewLine + Environment.NewLine +
                    "Votre saisie est toujours à l'écran. Réessayez ; si le refus persiste, " +
                    "signalez-le depuis le menu d'aide." +
                    Environment.NewLine + Environment.NewLine +
                    "(" + ex.GetBaseException().Message + ")",
                    "Ligne d'entrée");
            }
        }

        /// <summary>
        /// Insertion via le helper d'écriture du dépôt des lignes.
        /// </summary>
        protected override async Task<LigneEntreeSet?> ValiderNouveau(LigneEntreeSet entity, string[]? unchangedProps)
        {
            return await ((LigneEntreeRepository)_repository).ValiderNouveauAsync(Entity);
        }

        public override void Dispose()
        {
            base.Dispose();
            if (entreeSet != null) entreeSet.PropertyChanged -= EntreeSetPropertyChangedHandler;
            if (Entities != null)
                ProjectedEntities.CollectionChanged -= async (s, e) => await EntitiesCollectionChangedHandlerAsync(s, e);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Relit les lignes de l'entrée et publie les totaux pour rafraîchir l'en-tête.
        /// </summary>
        internal async Task RaiseUpdateTotalsOnEntity(EntreeSet entity)
        {
            if (entity?.Id > 0)
            {
                var ligneEntrees = await _repository.GetAllAsync(l => l.EntreeId == entity.Id);
                TotalsUpdated?.Invoke(ligneEntrees, EventArgs.Empty);
            }
        }

        protected override async Task UpdateAction(DalvoNo.Core.Abstractions.IPKable<int> projectedEntity)
        {
            // After a line is updated, focus goes back to the quantity field.
            await base.UpdateAction(projectedEntity);
            FocusQte();
        }
    }
}
