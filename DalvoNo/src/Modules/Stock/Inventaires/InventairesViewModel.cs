using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.UI;
using DalvoNo.Core.Utils;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Lots;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Modules.Stock.Inventaires.EntreesInventaire;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Core.Security.Attributes;

namespace DalvoNo.Modules.Stock.Inventaires
{
    // Écran d'inventaire : Dépôt → inventaire → comptage des lots → clôture qui régularise le stock.
    [SecureResource("Inventaires")]
    public class InventairesViewModel : BindableBase, INavigationAware
    {
        private int depotSetId;

        // FiltreComptage (InventairesViewModel) — filtre « Comptés / Non comptés » désormais
        // APPLIQUÉ : pousse StockViewModel.FiltreHote (prédicat additionnel AND le filtre
        // utilisateur de recherche). Défaut = Tous.
        public enum FiltreComptageLots { Tous, Comptes, NonComptes }
        private FiltreComptageLots _filtreComptage = FiltreComptageLots.Tous;

        /// <summary>
        /// Compteurs du dépôt affiché, calculés sans la clause de recherche texte de
        /// l'utilisateur. `null` tant que non rafraîchis.
        /// </summary>
        private int? _nbLotsComptes;
        private int? _nbLotsNonComptes;

        private decimal qteCompte;
        // Saisie en notation Boites+Unites : seule alimente QteCompte,
        // qui reste la valeur canonique en BOITES du comptage.
        private decimal qteCompteBoites;
        private decimal qteCompteUnites;
        private LigneStockDto? ligneStockDto;
        private InventaireRepository _repository;
        private StockRepository _stockSetRepository;
        private Repository<DepotSet> _depotSetRepository;
        private LignesInventaireRepository _ligneInventaireSetRepository;
        private InventairesSet inventairesSet;
        private readonly ICriticalActionGate _gate;

        public InventairesSet InventairesSet
        {
            get => inventairesSet;
            set
            {
                SetProperty(ref inventairesSet, value);
                // Both predicates capture the field, not the value, so they always read the
                // inventory current at query time; they dereference it, so this setter must not
                // receive null.
                LignesInventaireViewModel.RefreshPredicate = l => l.InventairesSetId == inventairesSet.Id;
                LignesInventaireViewModel.SearchViewModel.InjectedAndPredicate =
                    l => l.InventairesSetId == inventairesSet.Id;
            }
        }
        public IEnumerable<DepotSet> DepotSets
        {
            get => _depotSetRepository.GetAll();
        }

        // Demande à la vue de replacer le focus sur le champ de saisie.
        public event EventHandler? InputRequested;

        // Clôture de l'inventaire réussie.
        public event EventHandler? InventaireClotured;

        // Comptage refusé pour sur-saisie.
        public event EventHandler? ComptageRefuse;
        public AppCommand PrimaryCommand { get; set; }
        public LignesInventaireViewModel LignesInventaireViewModel { get; }
        public StockViewModel StockViewModel { get; set; }

        public LigneEntreeMultiLevelSearchViewModel MultiLevelSearchViewModel { get; set; }
        public EntreesInventairesViewModel EntreesInventairesViewModel { get; }
        #region Properties
        public int DepotSetId
        {
            get => depotSetId;
            set
            {
                SetProperty(ref depotSetId, value);
                MultiLevelSearchViewModel.DepotSetId = value;
                // The filter must be rebuilt before the refresh, because the refresh predicate
                // captures the depot id as a local copy.
                AppliquerFiltreLots();
                StockViewModel.RefreshCommand.Execute();
                // Changement de dépôt : on oublie le lot sélectionné sur l'ancien dépôt
                // et on remet la saisie à zéro.
                LigneStockDto = null;
                // Run after LigneStockDto is cleared, so NbrUnitesVrac is 0 and the reset does not
                // split into boxes and units for the old lot.
                SemerComptage(0m);
            }
        }

        public FiltreComptageLots FiltreComptage
        {
            get => _filtreComptage;
            set
            {
                // Returns early when the value is unchanged, which stops the radio-button setters
                // from looping back into a second refresh.
                if (!SetProperty(ref _filtreComptage, value)) return;
                RaisePropertyChanged(nameof(IsFiltreTous));
                RaisePropertyChanged(nameof(IsFiltreComptes));
                RaisePropertyChanged(nameof(IsFiltreNonComptes));
                AppliquerFiltreLots();
                // Rafraîchit le tableau des lots, comme au changement de dépôt.
                StockViewModel.RefreshCommand.Execute();
            }
        }

        public bool IsFiltreTous
        {
            get => _filtreComptage == FiltreComptageLots.Tous;
            // Only a true value is acted on; WPF also writes false to the radio button being
            // unchecked, and that must not reset the filter.
            set { if (value) FiltreComptage = FiltreComptageLots.Tous; }
        }
        public bool IsFiltreComptes
        {
            get => _filtreComptage == FiltreComptageLots.Comptes;
            set { if (value) FiltreComptage = FiltreComptageLots.Comptes; }
        }
        public bool IsFiltreNonComptes
        {
            get => _filtreComptage == FiltreComptageLots.NonComptes;
            set { if (value) FiltreComptage = FiltreComptageLots.NonComptes; }
        }

        // Compteurs affichés sur les boutons de filtre, cf. EntreesViewModel.
        public string LibelleFiltreTous => _nbLotsComptes is { } comptes && _nbLotsNonComptes is { } nonComptes
            ? $"Tous ({comptes + nonComptes:N0})"
            : "Tous";
        public string LibelleFiltreComptes => _nbLotsComptes is { } comptes ? $"Comptés ({comptes:N0})" : "Comptés";
        public string LibelleFiltreNonComptes => _nbLotsNonComptes is { } nonComptes ? $"Non comptés ({nonComptes:N0})" : "Non comptés";

        // Le statut inventorié est appliqué via StockViewModel.FiltreHote, en AND avec la
        // recherche de l'utilisateur ; le prédicat de rafraîchissement reste borné au dépôt.
        private void AppliquerFiltreLots()
        {
            // Copied into a local so each predicate keeps the depot that was current when it was
            // built.
            var depot = DepotSetId;
            switch (_filtreComptage)
            {
                case FiltreComptageLots.Comptes:
                    StockViewModel.FiltreHote = s => s.IsInventoried;
                    StockViewModel.RefreshPredicate = s => s.DepotSetId == depot && s.IsInventoried;
                    break;
                case FiltreComptageLots.NonComptes:
                    StockViewModel.FiltreHote = s => !s.IsInventoried;
                    StockViewModel.RefreshPredicate = s => s.DepotSetId == depot && !s.IsInventoried;
                    break;
                default:
                    StockViewModel.FiltreHote = null;
                    StockViewModel.RefreshPredicate = s => s.DepotSetId == depot;
                    break;
            }
            // Compteurs Tous/Comptés/Non comptés, calculés sans la clause de recherche de
            // l'utilisateur — ne dépend pas du filtre affiché.
            _ = RafraichirCompteursAsync();
        }

        private async Task RafraichirCompteursAsync()
        {
            // Without a stock repository the counters stay null, so the labels show no figures.
            if (_stockSetRepository == null) return;
            var depot = DepotSetId;
            try
            {
                var (comptes, nonComptes) = await _stockSetRepository.CompterLotsComptesAsync(depot);
                // N'appliquer que si le dépôt affiché n'a pas encore changé entre-temps.
                if (depot != DepotSetId) return;
                _nbLotsComptes = comptes;
                _nbLotsNonComptes = nonComptes;
            }
            catch
            {
                // Des compteurs indisponibles ne doivent pas empêcher la grille d'afficher.
                _nbLotsNonComptes = null;
                _nbLotsComptes = null;
            }
            // The labels are raised even after an error, so that they fall back to text without
            // figures.
            RaisePropertyChanged(nameof(LibelleFiltreTous));
            RaisePropertyChanged(nameof(LibelleFiltreComptes));
            RaisePropertyChanged(nameof(LibelleFiltreNonComptes));
        }
        public decimal QteCompte
        {
            get => qteCompte;
            set => SetProperty(ref qteCompte, value);
        }

        // Notation Boites+Unites : saisir ces deux propriétés recompose
        // QteCompte en BOITES via QteVrac.EnBoites.
        public decimal QteCompteBoites
        {
            get => qteCompteBoites;
            // Recomposition happens only on a real change; SemerComptage writes the fields
            // directly so that seeding does not recompose and round.
            set { if (SetProperty(ref qteCompteBoites, value)) RecomposerQteCompte(); }
        }

        public decimal QteCompteUnites
        {
            get => qteCompteUnites;
            set { if (SetProperty(ref qteCompteUnites, value)) RecomposerQteCompte(); }
        }

        // Colonne NbrUnitesParConditionnement du ligneStockDto courant (0 tant qu'aucun lot n'est
        // chargé). Les propriétés dérivées ci-dessous sont notifiées à chaque changement du lot
        // via LigneStockDto.
        public int NbrUnitesParConditionnement => LigneStockDto?.NbrUnitesParConditionnement ?? 0;
        public bool LotDejaCompte => LigneStockDto?.IsInventoried ?? false;

        // Vrac disponible/affichable pour le lot courant (IsVrac + unités/boîte > 1).
        public bool VracDisponible
            => (LigneStockDto?.IsVrac ?? false) && QteVrac.EstPossible(NbrUnitesParConditionnement);

        // Unités/boîte à passer aux conversions de QteCompte : 0 = pas de vrac.
        private int NbrUnitesVrac => VracDisponible ? NbrUnitesParConditionnement : 0;

        private void RecomposerQteCompte()
            => QteCompte = QteVrac.EnBoites(QteCompteBoites, QteCompteUnites, NbrUnitesVrac);

        // Ré-cale les champs de saisie sur une quantité canonique en BOITES (semage depuis le
        // tableau ou reset post-validation) : boîtes arrondies, unités au prorata.
        private void SemerComptage(decimal qteBoitesCanonique)
        {
            // Example with 10 units per box: 2.5 boxes splits into 2 boxes and 5 units.
            var (boites, unites) = QteVrac.Decomposer(qteBoitesCanonique, NbrUnitesVrac);
            // The backing fields are written so the Boites/Unites setters do not recompose
            // QteCompte from the split values; the canonical value is set last instead.
            qteCompteBoites = boites;
            qteCompteUnites = unites;
            RaisePropertyChanged(nameof(QteCompteBoites));
            RaisePropertyChanged(nameof(QteCompteUnites));
            QteCompte = qteBoitesCanonique;
        }
        public LigneStockDto? LigneStockDto
        {
            get => ligneStockDto;
            set
            {
                // Derived notifications fire only on a real change; setting the same instance
                // again does not refresh them.
                if (SetProperty(ref ligneStockDto, value))
                {
                    RaisePropertyChanged(nameof(NbrUnitesParConditionnement));
                    RaisePropertyChanged(nameof(VracDisponible));
                    RaisePropertyChanged(nameof(LotDejaCompte));
                }
            }
        }
        public ICommand ValiderComptageCommand { get; private set; }
        public AppCommand CloturerInventaireCommand { get; }
        public Progress<int> ProgressCloture { get; set; } 
        #endregion
        public InventairesViewModel(StockViewModel stockViewModel, LigneEntreeMultiLevelSearchViewModel multiLevelSearchViewModel,
            StockRepository stockSetRepository, Repository<DepotSet> depotSetRepository, LignesInventaireRepository ligneInventaireSetRepository,
            Repository<StockTransaction> stockTransactionRepository, EntreesInventairesViewModel entreesInventairesViewModel,
            InventaireRepository repository, LignesInventaireViewModel lignesInventaireViewModel,
            ICriticalActionGate criticalActionGate)
        {
            _ligneInventaireSetRepository = ligneInventaireSetRepository;
            _stockSetRepository = stockSetRepository;
            LignesInventaireViewModel = lignesInventaireViewModel;
            _gate = criticalActionGate;
            StockViewModel = stockViewModel;
            MultiLevelSearchViewModel = multiLevelSearchViewModel;

            // Un inventaire compte TOUS les lots du dépôt, y compris ceux sans stock — ils doivent
            // donc y être saisissables. Hors inventaire, la recherche garde son défaut (false).
            multiLevelSearchViewModel.InclureLotsSansStock = true;
            EntreesInventairesViewModel = entreesInventairesViewModel;

            // This setter uses StockViewModel and MultiLevelSearchViewModel, so both must already
            // be assigned.
            DepotSetId = DepotsCache.PrincipalId; // Depôt principal
            multiLevelSearchViewModel.TL2SelectedItemEvent += async (s, e) =>
                await OnLigneEntreeSelectedHandler(s, e);
            
            ValiderComptageCommand = new AppCommand(async () => await ValiderComptageActionAsync())
            {
                Caption = "Valider",
                Resource = "Inventaires",
                Action = "Valider",
                ToolTip = "Enregistre la quantité comptée pour ce lot et met à jour le stock affiché",
            };
            _depotSetRepository = depotSetRepository;
            _repository = repository;
            CloturerInventaireCommand = new AppCommand(async () => await CloturerInventaireActionAsync())
            {
                Caption = "Clôturer",
                Resource = "Inventaires",
                Action = "Cloturer",
                ToolTip = "Clôture l'inventaire et applique les régularisations de stock issues du comptage",
            };
            // PrimaryCommand is the same instance as CloturerInventaireCommand, not a copy.
            PrimaryCommand = CloturerInventaireCommand;
        }

        private async Task CloturerInventaireActionAsync()
        {
            // The permission gate is checked first; when it refuses, nothing is closed or
            // refreshed.
            if (!await _gate.RequireAsync("Inventaires", "Cloturer")) return;
            await _repository.CloturerInventaireAsync(InventairesSet.Id);
            // Reflète la date de clôture dans l'entité courante.
            InventairesSet = await _repository.GetByIdAsync(InventairesSet.Id);
            // Recompter pour que les boutons Comptés/Non comptés reflètent ce nouvel état sans
            // attendre une action de l'utilisateur.
            LignesInventaireViewModel.RefreshCommand.Execute();
            _ = RafraichirCompteursAsync();
            InventaireClotured?.Invoke(InventairesSet, EventArgs.Empty);
        }

        private async Task ValiderComptageActionAsync()
        {
            if (LigneStockDto != null)
            {
                // Sur-saisie : le comptage ne peut dépasser la quantité entrée sur ce lot.
                // Les lots sans entrée (QteInitiale à 0) ne sont jamais refusés.
                if (LigneStockDto.QteInitiale > 0 && QteCompte > LigneStockDto.QteInitiale)
                {
                    MultiLevelSearchViewModel.ShowToast(
                        $"Comptage refusé : {QteCompte:0.##} dépasse les {LigneStockDto.QteInitiale:0.##} " +
                        "entrées sur ce lot. Un code-barres tapé dans « Qte » donne ce genre de nombre.",
                        7);
                    // On a refusal the selection and the input are kept, so the count can be
                    // corrected in place.
                    ComptageRefuse?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Quantité affichée au moment de la validation — pour une notification explicite
                // si le stock persisté diffère.
                decimal theoriqueAffiche = LigneStockDto.Qte;
                var r = await _ligneInventaireSetRepository.ValiderComptageLotAsync(
                    InventairesSet.Id, DepotSetId, LigneStockDto, QteCompte);

                // Affichage immédiat sans attendre le rafraîchissement datasource (qui peut ne pas refléter la ligne si
                // le lot n'était pas dans la page courante, ou si un filtre la masque).
                var forme = StockViewModel.ProjectedEntities.OfType<LigneStockDto>()
                    .FirstOrDefault(s => s.LigneEntreeId == LigneStockDto.Id && s.DepotSetId == DepotSetId);
                if (forme is not null)
                {
                    forme.Qte = QteCompte;
                    forme.IsInventoried = true;
                }

                // A zero difference means no stock movement was saved; the grid row above is still
                // marked as counted.
                if (r.QteDiff == 0)
                {
                    MultiLevelSearchViewModel.ShowToast(
                        $"Rien à enregistrer : {r.QteApres:0.##} compté, le stock était déjà à {r.QteAvant:0.##}. " +
                        "Saisissez la quantité dans le champ « Qte ».", 6);
                }
                else if (r.QteAvant != theoriqueAffiche)
                {
                    MultiLevelSearchViewModel.ShowToast(
                        $"Stock recalé : {r.QteAvant:0.##} → {r.QteApres:0.##} " +
                        $"(l'écran affichait {theoriqueAffiche:0.##}).", 5);
                }
                else
                {
                    MultiLevelSearchViewModel.ShowToast(
                        $"Stock recalé : {r.QteAvant:0.##} → {r.QteApres:0.##}.", 4);
                }
                // Reset de la saisie entre deux articles.
                SemerComptage(0);
                LigneStockDto = null;
                _ = RafraichirCompteursAsync();
                // Le focus revient au champ de saisie principal.
                InputRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        #region Experimental new stuff

        private async Task OnLigneEntreeSelectedHandler(object? sender, SelectedItemEventArgs<LigneStockDto> e)
        {
            LigneStockDto = e.SelectedItem;
            // Saisie de départ = quantité en stock du lot, puis état « déjà compté » relu en base.
            SemerComptage(LigneStockDto.Qte);
            // Read from the database because the selected row may predate a count made since; on
            // this depot, any stock line of the lot that is marked counted is enough.
            LigneStockDto.IsInventoried = await _stockSetRepository.AnyAsync(s =>
                s.LigneEntreeSetId == LigneStockDto.Id && s.DepotSetId == DepotSetId && s.IsInventoried);
            // Raised by hand because changing a property of the same DTO does not trigger the
            // LigneStockDto setter.
            RaisePropertyChanged(nameof(LotDejaCompte));
        }

        #endregion
      
        public static AppCommand AppCommand { get; set; } = new(AppCommandAction)
        {
            Caption = "Inventaires",
            Icon1Path = "pack://application:,,,/Ressources/Icons/InventaireSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/InventaireSidebar2.png",
            ToolTip = "Ouvre le journal des inventaires de stock",
        }; 
        private static void AppCommandAction() =>
           System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
               PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(InventairesJournalView)));

        #region Navigation
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Without an Id parameter, or when the id is not found, the screen keeps its previous
            // inventory.
            if (navigationContext is not null && navigationContext.Parameters.TryGetValue("Id", out int id))
            {
                var inventairesSet = _repository.GetById(id);
                if (inventairesSet is not null)
                {
                    InventairesSet = inventairesSet;
                    EntreesInventairesViewModel.InventairesSet = inventairesSet;
                    LignesInventaireViewModel.RefreshPredicate = l => l.InventairesSetId == inventairesSet.Id;
                    LignesInventaireViewModel.RefreshCommand.Execute();
                    // Les compteurs sont calculés une fois l'inventaire ouvert connu.
                    _ = RafraichirCompteursAsync();

                }
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning false makes Prism build a new view for each navigation, so each inventory
            // opens in its own tab.
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
        #endregion
    }
}
