/*
 * Drives the lots screen: a paged grid of stock rows (StockSet) projected into LigneStockDto by
 * ProjecteurGrille, with the actions a user runs on one lot. Every lot action reloads its row from
 * the database before acting. It asks the rights gate, or the administrator check for sale
 * blocking, and then opens a Prism dialog whose callback writes through a repository before
 * RefreshCommand reloads the grid. The negative-margin and delivery-note toggles plus an optional
 * host filter are merged by PredicatFiltres into the predicate used by both the refresh and the
 * search panel. The first page load also recomputes the two alert counters.
 */
using FluentValidation;
using DataAccess = DalvoNo.Core.DataAccess;
using Microsoft.EntityFrameworkCore;
using Prism.Common;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Exceptions;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Produits.Blocages;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.LigneEntrees;
using System.ComponentModel;
using System.Windows.Input;
using ProduitSet = DalvoNo.Models.ProduitSet;

namespace DalvoNo.Modules.Lots
{
    /// <summary>
    /// IViewModelHeader is met by Title, IconParentCommand, PrimaryCommand and SecondaryCommands at
    /// the end of the class. The adjustment and edit commands carry the same "Lots" resource for
    /// their own rights checks.
    /// </summary>
    [SecureResource("Lots")]
    public class StockViewModel : EntityViewModel<StockSet>, IViewModelHeader
    {
        /// <summary>
        /// Opens the modal dialogs whose callbacks do the writes and shows all success, warning and
        /// error messages, except the vrac label refusal, which uses a WPF MessageBox.
        /// </summary>
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Asked with resource "Lots" and an action name before each adjustment or line edit; a
        /// false answer ends the method before any dialog.
        /// </summary>
        private readonly ICriticalActionGate _gate;
        /// <summary>
        /// Performs quantity and faux stock adjustments and returns the before, after and delta
        /// quantities printed in the success message.
        /// </summary>
        private readonly AjustementStockRepository _ajustementRepository;
        /// <summary>
        /// Loads and saves the entry line behind a lot when the line edit dialog confirms.
        /// </summary>
        private readonly DataAccess.Repository<LigneEntreeSet> _ligneEntreeRepository;
        /// <summary>
        /// Used only for the whole-database alert counts computed on the first page load.
        /// </summary>
        private readonly Produits.Lots.StockRepository _stockRepository;
        /// <summary>
        /// Toggle backing fields, read by PredicatFiltres whenever the combined predicate is
        /// rebuilt.
        /// </summary>
        private bool _margesNegativesSeulement;
        /// <summary>
        /// Written only from LoadPagePKables, on page 0.
        /// </summary>
        private int _nbLotsMargeNegative;
        private bool _blSansFactureSeulement;
        private int _nbLotsBlNonJustifies;
        /// <summary>
        /// One LigneStockDto per stock row, flattening its entry line, product and parent entry.
        /// EntreeType must keep the exact strings matched by OpenOrigineCommand's switch and by the
        /// "Fournisseur" test in the line edit. InventaireId comes from an as-cast, so it only
        /// carries a value for inventory entries, which OpenOrigineCommand relies on.
        /// </summary>
        public static readonly System.Linq.Expressions.Expression<Func<StockSet, IPKable<int>>> ProjecteurGrille = s => new LigneStockDto
        {
            Id = s.Id,
            LigneEntreeId = s.LigneEntreeSetId,
            ProduitId = s.LigneEntreeSet.ProduitId,
            DepotSetId = s.DepotSetId,
            EntreeId = s.LigneEntreeSet.EntreeId,
            InventaireId = (s.LigneEntreeSet.Entree as EntreeInventaireSet).InventairesSetId,
            DateEntree = s.LigneEntreeSet.Entree.DateEntree,
            CodeBarre = s.LigneEntreeSet.CodeBarre,
            EntreeType = s.LigneEntreeSet.Entree is EntreeFournisseurSet ? "Fournisseur" :
                         s.LigneEntreeSet.Entree is EntreeInventaireSet ? "Inventaire" :
                         s.LigneEntreeSet.Entree is EntreeRegularisationSet ? "Regularisation" :
                         s.LigneEntreeSet.Entree is BrinoVan.DomainModels.Models.EntreesAchatClientSet ? "Achat Client" :
                         s.LigneEntreeSet.Entree is EntreesEchangeRecuSet ? "Echange Recu" : "Unknown",
            Lot = s.LigneEntreeSet.Lot,
            Expiration = s.LigneEntreeSet.Expiration,
            NomCommercial = s.LigneEntreeSet.Produit.NomCommercial,
            Qte = s.Qte,
            QteInitiale = s.LigneEntreeSet.Qte,
            IsInventoried = s.IsInventoried,
            PrixVente = s.LigneEntreeSet.PrixVente,
            PrixAchat = s.LigneEntreeSet.PrixAchatTtc,
            PrixRevient = s.LigneEntreeSet.Net,
            IsVrac = s.LigneEntreeSet.IsVrac,
            PrixVrac = s.LigneEntreeSet.PrixVrac,
            NumeroEntree = (s.LigneEntreeSet.Entree as EntreeFournisseurSet).Numero,
            Fournisseur = (s.LigneEntreeSet.Entree as EntreeFournisseurSet).Fournisseur.Nom,
        };
        /// <summary>
        /// Filled on the first read of SecondaryCommands and reused afterwards.
        /// </summary>
        private IEnumerable<ICommand>? _secondaryCommands;
        /// <summary>
        /// Assigned after the constructor's first RefreshCommand call. Barcode preview, printing
        /// and the vrac label all go through it.
        /// </summary>
        public IPrintPreviewService PrintPreviewService { get; }

        /// <summary>
        /// Origine : ouvre l'entrée d'origine du lot dans un onglet, pour contrôle
        /// ou correction. Désactivée pour un ajustement d'inventaire ponctuel (pas de
        /// document parent distinct).
        /// </summary>
        public DelegateCommand<LigneStockDto> OpenOrigineCommand { get; }

        /// <summary>
        /// Plain barcode preview and print pass the grid DTO itself to the print service, with no
        /// database reload.
        /// </summary>
        public AppCommand<LigneStockDto> PreviewBarecodeCommand { get; }
        public AppCommand<LigneStockDto> PrintBarecodeCommand { get; }
        /// <summary>
        /// Étiquette vrac (<see cref="VracBarcodeTicket"/>) : code-barres du lot et prix
        /// unitaire, pour la vente à l'unité.
        /// </summary>
        public AppCommand<LigneStockDto> PreviewVracBarecodeCommand { get; }
        /// <summary>
        /// Shares PrintOuApercuVrac with the preview command, passing apercu false.
        /// </summary>
        public AppCommand<LigneStockDto> PrintVracBarecodeCommand { get; }

        /// <summary>Ajuster la quantité d'un lot (recaler le stock d'un article).</summary>
        public AppCommand<LigneStockDto> AjusterQteCommand { get; }

        /// <summary>
        /// Commande principale de l'en-tête : recherche d'un lot, y compris épuisé,
        /// pour recaler sa quantité.
        /// </summary>
        public AppCommand AjusterStockCommand { get; }

        /// <summary>Faux stock : retire une quantité d'un lot qui n'existe pas physiquement
        /// (ajustement de nature <see cref="TypeAjustementStock.FauxStock"/>).</summary>
        public AppCommand<LigneStockDto> FauxStockCommand { get; }

        /// <summary>
        /// Corrige le produit, le prix de vente, le prix d'achat, le mode vrac, le prix au détail
        /// ou l'expiration d'une ligne d'entrée. Écrit directement en base.
        /// </summary>
        public AppCommand<LigneStockDto> ModifierLigneEntreeCommand { get; }

        /// <summary>
        /// Administrateur : bloque la sortie du lot consulté (ou de tout le produit,
        /// totalement ou sous un seuil), ou lève un blocage existant.
        /// </summary>
        public AppCommand<LigneStockDto> BloquerVenteCommand { get; }

        /// <summary>
        /// The one lot action that bypasses _gate: only the administrator session is checked, and
        /// the command has no Resource or Action.
        /// </summary>
        private async Task OuvrirBlocageVenteAsync(LigneStockDto? dto)
        {
            if (dto == null) return;
            // La règle : « OBLIGATOIREMENT au nom du titulaire » — d'où la restriction
            // administrateur, plutôt qu'une permission ordinaire attribuable à un employé.
            if (!DalvoNo.Modules.Stock.Cloture.ActionsClotureEntree.AdministrateurConnecte())
            {
                _dialogService.ShowWarning("Seul l'administrateur (session du titulaire) peut " +
                    "bloquer ou débloquer la vente.");
                return;
            }

            // Reloads the stock row to get its entry line id, catching a row removed since the
            // grid last loaded.
            var stock = await _repository.GetFirstOrDefaultAsync(s => s.Id == dto.Id);
            if (stock == null)
            {
                _dialogService.ShowError("Ce lot n'existe plus (ligne disparue). " +
                    "La liste va être actualisée.");
                // Refreshing drops the vanished row so it cannot be picked again.
                RefreshCommand.Execute();
                return;
            }

            // Built here from a DbContext factory resolved from the Prism container, a fresh
            // repository for each call.
            var blocages = new BlocagesVenteRepository(ContainerLocator.Container.Resolve<Func<DbContext>>());
            var situation = await blocages.LireCiblesAsync(stock.LigneEntreeSetId);
            // A null situation ends the action with no message.
            if (situation == null) return;

            // OK from the dialog registers a blocage and Yes lifts one; any other result returns
            // at the first line of the callback.
            _dialogService.ShowDialog(
                nameof(BlocageVenteView),
                new DialogParameters { { "Situation", situation } },
                async r =>
                {
                    if (r.Result != ButtonResult.OK && r.Result != ButtonResult.Yes) return;
                    // SurLot chooses the target: true for this lot's entry line, false for the
                    // whole product.
                    var surLot = r.Parameters.GetValue<bool>("SurLot");
                    try
                    {
                        // Lifting uses the blocage of the chosen target as read before the dialog
                        // opened.
                        if (r.Result == ButtonResult.Yes)
                        {
                            var existante = surLot ? situation.BlocageLot : situation.BlocageProduit;
                            if (existante != null) await blocages.LeverAsync(existante.Id);
                            _dialogService.ShowSuccess("Blocage levé : la vente est de nouveau libre.");
                        }
                        else
                        {
                            // One of the first two arguments is taken from the situation and the
                            // other is null. surLot true gives (null, LigneEntreeId, Seuil,
                            // Motif), and surLot false gives (ProduitId, null, Seuil, Motif). A
                            // missing threshold travels as a null decimal.
                            await blocages.EnregistrerAsync(
                                surLot ? null : situation.ProduitId,
                                surLot ? situation.LigneEntreeId : null,
                                r.Parameters.GetValue<decimal?>("Seuil"),
                                r.Parameters.GetValue<string>("Motif"));
                            _dialogService.ShowSuccess("Blocage enregistré.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every exception goes through DbExceptionTranslator for a title and
                        // message. No refresh runs after this action.
                        var (titre, message) = DbExceptionTranslator.Translate(ex);
                        _dialogService.ShowError(message, titre);
                    }
                }, nameof(MessageBoxView));
        }

        /// <summary>
        /// Reaches the entry line through the stock row, then edits and saves that same object from
        /// the dialog callback.
        /// </summary>
        private async Task OuvrirModificationLigneAsync(LigneStockDto? dto)
        {
            if (dto == null) return;
            // Needs "ModifierLigne" on "Lots", the pair declared on ModifierLigneEntreeCommand.
            if (!await _gate.RequireAsync("Lots", "ModifierLigne")) return;

            var stockLot = await _repository.GetFirstOrDefaultAsync(s => s.Id == dto.Id);
            // A missing stock row yields null directly, so a vanished lot and a vanished entry
            // line share the error branch below.
            var ligne = stockLot != null
                ? await _ligneEntreeRepository.GetFirstOrDefaultAsync(l => l.Id == stockLot.LigneEntreeSetId)
                : null;
            if (ligne == null)
            {
                _dialogService.ShowError("Ce lot n'existe plus (ligne disparue). La liste va être actualisée.");
                RefreshCommand.Execute();
                return;
            }

            // When RefuserLotSiClotureAsync answers true, the edit ends before the dialog opens.
            // This method shows no message of its own.
            if (await ActionsClotureEntree.RefuserLotSiClotureAsync(ligne.Id)) return;

            // Editable values come from the entry line just loaded; the DTO supplies only display
            // fields. The purchase price shown is PrixHt.
            var dialogParameters = new DialogParameters
            {
                { "ProduitId", ligne.ProduitId },
                { "PrixVente", ligne.PrixVente },
                { "IsVrac", ligne.IsVrac },
                { "PrixVrac", ligne.PrixVrac },
                { "PrixAchat", ligne.PrixHt },
                { "NbrUnitesParConditionnement", dto.NbrUnitesParConditionnement },
                { "NomCommercial", dto.NomCommercial },
                { "Lot", dto.Lot },
                { "Expiration", ligne.Expiration },
            };

            _dialogService.ShowDialog("ModifierLigneEntreeView", dialogParameters, async (r) =>
            {
                if (r.Result != ButtonResult.OK) return;

                // Values are read before the try block, and the line is changed only after an OK.
                var produitId = r.Parameters.GetValue<Guid>("ProduitId");
                var prixVente = r.Parameters.GetValue<decimal>("PrixVente");
                var isVrac = r.Parameters.GetValue<bool>("IsVrac");
                var prixVrac = r.Parameters.GetValue<decimal>("PrixVrac");
                var prixAchat = r.Parameters.GetValue<decimal>("PrixAchat");
                var dateExpiration = r.Parameters.GetValue<DateTime?>("DateExpiration");

                try
                {
                    // Copied as returned, changed or not.
                    ligne.ProduitId = produitId;
                    ligne.IsVrac = isVrac;
                    ligne.PrixVrac = prixVrac;
                    ligne.Expiration = dateExpiration;

                    // Le prix d'achat n'est affiché qu'ici, calculé depuis la remise et
                    // le montant HT : un champ désormais modifiable doit être réécrit,
                    // sans quoi la correction vit à l'écran et meurt à la fermeture.
                    if (ligne.PrixHt != prixAchat) ligne.PrixHt = prixAchat;

                    // Other fields follow the sale price only when it changed. On a supplier
                    // entry, PPA = round(PrixVente − Shp, 2): for example 85.00 − 2.125 = 82.875,
                    // rounded to 82.88 under the default banker's rounding, which rounds the tie
                    // to the even digit.
                    if (ligne.PrixVente != prixVente)
                    {
                        ligne.PrixVente = prixVente;
                        if (dto.EntreeType == "Fournisseur")
                        {
                            ligne.Ppa = Math.Round(prixVente - ligne.Shp, 2);
                        }
                        else
                        {
                            // Non-supplier entries also copy the new sale price into PrixHt,
                            // overwriting the purchase price set above; when both change, the sale
                            // price wins.
                            ligne.PrixHt = prixVente;
                        }
                    }

                    // Validated once every field is set. A non-null error is shown and the save is
                    // skipped, yet the finally block still refreshes.
                    var erreurCout = DalvoNo.Modules.Stock.LigneEntrees.BonusDomaine.ErreurLigne(ligne, true);
                    if (erreurCout != null)
                    {
                        _dialogService.ShowError(erreurCout);
                        return;
                    }

                    // Only DbUpdateException is handled below; other exceptions leave after the
                    // finally refresh.
                    await _ligneEntreeRepository.UpdateAsync(ligne);
                    _dialogService.ShowSuccess("Ligne d'entrée modifiée.");
                }
                catch (DbUpdateException ex)
                {
                    // Prefers the inner exception's message, where database errors usually carry
                    // their detail.
                    _dialogService.ShowError(ex.InnerException?.Message ?? ex.Message);
                }
                finally
                {
                    // Runs on every path past the OK check, including the validation return, so
                    // the grid always reloads from the database.
                    RefreshCommand.Execute();
                }
            }, nameof(MessageBoxView));
        }

        // Contrôle d'accès : l'ajustement (et plus encore le faux stock) recalent le
        // stock réel — actions soumises à la matrice des droits.
        private async Task OuvrirAjustementAsync(LigneStockDto? dto, TypeAjustementStock type)
        {
            if (dto == null) return;
            // FauxStock asks the "FauxStock" right and any other type asks "Ajuster", matching the
            // commands' declared Action.
            if (!await _gate.RequireAsync("Lots", type == TypeAjustementStock.FauxStock ? "FauxStock" : "Ajuster")) return;

            // The dialog's current quantity is read from this fresh row, not the possibly stale
            // DTO.
            var stock = await _repository.GetFirstOrDefaultAsync(s => s.Id == dto.Id);
            if (stock == null)
            {
                _dialogService.ShowError("Ce lot n'est plus en stock (ligne disparue). La liste va être actualisée.");
                RefreshCommand.Execute();
                return;
            }

            var dialogParameters = new DialogParameters
            {
                { "Mode", type },
                { "NomCommercial", dto.NomCommercial },
                { "Lot", dto.Lot },
                { "Expiration", dto.Expiration },
                { "QteActuelle", stock.Qte },
                { "NbrUnitesParConditionnement", dto.NbrUnitesParConditionnement },
            };

            _dialogService.ShowDialog("AjusterQteLotView", dialogParameters, async (r) =>
            {
                if (r.Result != ButtonResult.OK) return;

                // Qte is passed as entered; the repository computes the movement and returns it as
                // Delta.
                var qte = r.Parameters.GetValue<decimal>("Qte");
                var motif = r.Parameters.GetValue<string>("Motif");

                try
                {
                    // The entry line and depot come from the reloaded row, so the adjustment lands
                    // on exactly that stock row.
                    var resultat = type == TypeAjustementStock.FauxStock
                        ? await _ajustementRepository.SortirFauxStockAsync(stock.LigneEntreeSetId, stock.DepotSetId, qte, motif)
                        : await _ajustementRepository.AjusterQteAsync(stock.LigneEntreeSetId, stock.DepotSetId, qte, motif);

                    // Positive deltas use the entry wording with a plus sign; zero and negative
                    // ones use the exit wording. For example, Delta −3, QteAvant 10 and QteApres 7
                    // read "Sortie d'ajustement de -3.00 — stock : 10.00 → 7.00"
                    // (culture-dependent separators).
                    _dialogService.ShowSuccess(resultat.Delta > 0
                        ? $"Entrée d'ajustement de +{resultat.Delta:N2} — stock : {resultat.QteAvant:N2} → {resultat.QteApres:N2}."
                        : $"Sortie d'ajustement de {resultat.Delta:N2} — stock : {resultat.QteAvant:N2} → {resultat.QteApres:N2}.");
                }
                catch (InvalidOperationException ex)
                {
                    // The exception message is shown as is.
                    _dialogService.ShowError(ex.Message);
                }
                catch (DbUpdateException ex)
                {
                    _dialogService.ShowError(ex.InnerException?.Message ?? ex.Message);
                }
                finally
                {
                    // Runs after success and after either handled error, so the grid reflects the
                    // repository's result.
                    RefreshCommand.Execute();
                }
            }, nameof(MessageBoxView));
        }

        // Le sélecteur prend tout le stock, lots à 0 compris (sans lui,
        // le lot épuisé d'un produit n'était jamais atteignable) — jamais une saisie libre d'entrée :
        // un ajustement reste rattaché à une ligne d'entrée existante. Sans lot ou sans dépôt
        // sélectionné, rien n'est ajusté.
        private async Task OuvrirAjustementParRechercheAsync()
        {
            // Only "Ajuster" is asked, because this path can only produce a quantity adjustment.
            if (!await _gate.RequireAsync("Lots", "Ajuster")) return;

            // With no grid row available, the dialog gets only the mode and the Recherche flag;
            // the chosen entry line and depot come back in its result.
            var dialogParameters = new DialogParameters
            {
                { "Mode", TypeAjustementStock.AjusterQte },
                { "Recherche", true },
            };

            _dialogService.ShowDialog("AjusterQteLotView", dialogParameters, async (r) =>
            {
                if (r.Result != ButtonResult.OK) return;

                var ligneEntreeSetId = r.Parameters.GetValue<int>("LigneEntreeSetId");
                var depotSetId = r.Parameters.GetValue<int>("DepotSetId");
                var qte = r.Parameters.GetValue<decimal>("Qte");
                var motif = r.Parameters.GetValue<string>("Motif");

                // A zero id means nothing was picked. This return sits before the try, so no
                // refresh follows either.
                if (ligneEntreeSetId == 0 || depotSetId == 0) return;

                try
                {
                    // Always a quantity adjustment, on the ids returned by the dialog rather than
                    // a reloaded stock row.
                    var resultat = await _ajustementRepository.AjusterQteAsync(ligneEntreeSetId, depotSetId, qte, motif);

                    _dialogService.ShowSuccess(resultat.Delta > 0
                        ? $"Entrée d'ajustement de +{resultat.Delta:N2} — stock : {resultat.QteAvant:N2} → {resultat.QteApres:N2}."
                        : $"Sortie d'ajustement de {resultat.Delta:N2} — stock : {resultat.QteAvant:N2} → {resultat.QteApres:N2}.");
                }
                catch (InvalidOperationException ex)
                {
                    _dialogService.ShowError(ex.Message);
                }
                catch (DbUpdateException ex)
                {
                    _dialogService.ShowError(ex.InnerException?.Message ?? ex.Message);
                }
                finally
                {
                    RefreshCommand.Execute();
                }
            }, nameof(MessageBoxView));
        }

        // ----- Marge négative sur lot ------

        /// <summary>
        /// Bascule "Marge négative seulement" : restreint la grille aux lots vendus à perte
        /// (marge réelle &lt; 0).
        /// </summary>
        public bool MargesNegativesSeulement
        {
            get => _margesNegativesSeulement;
            set
            {
                // An unchanged value makes SetProperty return false and nothing reloads. Filters
                // are rebuilt before the refresh so the reload uses them.
                if (!SetProperty(ref _margesNegativesSeulement, value)) return;
                AppliquerFiltres();
                RefreshCommand.Execute();
            }
        }

        /// <summary>
        /// Nombre de lots au total en marge négative — compté sur la base entière,
        /// indépendamment de la page affichée, pour que l'alerte reste visible même si
        /// aucun n'est sur la page courante.
        /// </summary>
        public int NbLotsMargeNegative
        {
            get => _nbLotsMargeNegative;
            // Only the first-page load writes it.
            private set => SetProperty(ref _nbLotsMargeNegative, value);
        }

        // ----- BL sans facture ---------------

        /// <summary>
        /// Bascule "BL sans facture seulement" : restreint la grille aux lots dont la ligne
        /// d'entrée est saisie sur un bon de réception <b>sans facture rattachée à ce moment</b>.
        /// </summary>
        public bool BlSansFactureSeulement
        {
            get => _blSansFactureSeulement;
            set
            {
                // With BlNonJustifie.Actif false this toggle adds nothing to the predicate, and
                // the next first-page load resets it.
                if (!SetProperty(ref _blSansFactureSeulement, value)) return;
                AppliquerFiltres();
                RefreshCommand.Execute();
            }
        }

        /// <summary>
        /// La colonne et la bascule "BL sans facture" n'ont de sens que si l'option est activée.
        /// Recalculée à chaque rechargement (l'option se change sans redémarrage).
        /// </summary>
        public bool BlSansFactureActif
        {
            get => _blSansFactureActif;
            // Updated only by LoadPagePKables from the static option.
            private set => SetProperty(ref _blSansFactureActif, value);
        }

        public int NbLotsBlNonJustifies
        {
            get => _nbLotsBlNonJustifies;
            // Counted over the whole database; held at 0 without a query while the option is off.
            private set => SetProperty(ref _nbLotsBlNonJustifies, value);
        }
        /// <summary>
        /// Initialized before the constructor body runs, so the constructor's first refresh already
        /// sees the option's value.
        /// </summary>
        private bool _blSansFactureActif = Produits.Lots.BlNonJustifie.Actif;

        /// <summary>
        /// The projector and the search hook are set up before the first RefreshCommand call.
        /// PrintPreviewService and the commands are assigned after it.
        /// </summary>
        public StockViewModel(DataAccess.Repository<StockSet> repository,
            IPrintPreviewService printPreviewService,
            SearchViewModel<StockSet> searchViewModel,
            IDialogService dialogService,
            ICriticalActionGate gate,
            AjustementStockRepository ajustementRepository,
            DataAccess.Repository<LigneEntreeSet> ligneEntreeRepository,
            Produits.Lots.StockRepository stockRepository)
            : base(repository, s => s.Id, searchViewModel: searchViewModel)
        {
            _dialogService = dialogService;
            _gate = gate;
            _ajustementRepository = ajustementRepository;
            _ligneEntreeRepository = ligneEntreeRepository;
            _stockRepository = stockRepository;
            // Makes grid rows arrive as LigneStockDto, the parameter type of every lot command.
            CurrentProjector = ProjecteurGrille;

            // Opening a row loads the wider detail projection through ConsultEntityAction.
            DisplayEntity = new DelegateCommand<LigneStockDto>(async (record) =>
            {
                await ConsultEntityAction(record);
            });

            OpenOrigineCommand = new DelegateCommand<LigneStockDto>(dto =>
            {
                // EntreeId 0 means no parent document, so nothing opens.
                if (dto == null || dto.EntreeId == 0) return;
                // Matches the EntreeType strings of the projections; "Unknown" or any other value
                // gives null and the command stops.
                var viewName = dto.EntreeType switch
                {
                    "Fournisseur" => "EntreeFournisseurView",
                    "Inventaire" => "InventaireView",
                    "Regularisation" => "RegularisationView",
                    "Achat Client" => "AchatsClientView",
                    "Echange Recu" => "EchangeRecuView",
                    _ => null
                };
                // For example, an "Inventaire" row with InventaireId 42 opens InventaireView with
                // Id 42, and one with no InventaireId gets 0. A "Fournisseur" row opens
                // EntreeFournisseurView with its EntreeId.
                if (viewName == null) return;
                // InventaireView reads an inventory's id; the other views read the entry's.
                var p = new NavigationParameters { { "Id", viewName == "InventaireView" ? dto.InventaireId ?? 0 : dto.EntreeId } };
                // Dispatcher.Invoke performs the navigation on the application's UI thread
                // whichever thread runs the command.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", viewName, p));
            });

            // Hooked before the first search, so barcode criteria are normalized whenever their
            // value changes.
            BrancherNormalisationCodeBarreVrac(searchViewModel);

            if (SearchViewModel != null)
            {
                // On every predicate build, the toggle filters are injected only when nothing is
                // injected yet, leaving any predicate set by FiltreHote or AppliquerFiltres in
                // place.
                SearchViewModel.LinqPredicateGenerated += (s, e) => {
                    if (SearchViewModel.InjectedAndPredicate == null)
                        SearchViewModel.InjectedAndPredicate = PredicatFiltres();
                };
            }

            // The first page loads here, before the print service and the commands are assigned;
            // LoadPagePKables needs neither.
            RefreshCommand.Execute();

            this.PrintPreviewService = printPreviewService;

            PreviewBarecodeCommand = new AppCommand<LigneStockDto>(PreviewBarcodeAction)
            {
                Caption = "Aperçu code-barres",
                Icon1Path = "pack://application:,,,/Ressources/Icons/IconBarcodeLarge.png",
                ToolTip = "Affiche un aperçu du code-barres du lot sélectionné"
            };
            PrintBarecodeCommand = new AppCommand<LigneStockDto>(PrintBarcodeAction)
            {
                Caption = "Imprimer code-barres",
                Icon1Path = "pack://application:,,,/Ressources/Icons/IconPrintLarge.png",
                ToolTip = "Envoie le code-barres du lot sélectionné à l'imprimante"
            };

            // Same helper as the print command, with apercu true so the ticket opens in the
            // preview.
            PreviewVracBarecodeCommand = new AppCommand<LigneStockDto>(dto => PrintOuApercuVrac(dto, true))
            {
                Caption = "Aperçu étiquette vrac",
                Icon1Path = "pack://application:,,,/Ressources/Icons/IconBarcodeLarge.png",
                ToolTip = "Affiche un aperçu de l'étiquette vrac (prix à l'unité) avant impression"
            };
            PrintVracBarecodeCommand = new AppCommand<LigneStockDto>(dto => PrintOuApercuVrac(dto, false))
            {
                Caption = "Imprimer étiquette vrac",
                Icon1Path = "pack://application:,,,/Ressources/Icons/IconPrintLarge.png",
                ToolTip = "Envoie l'étiquette vrac (prix à l'unité) de ce lot à l'imprimante"
            };

            // Resource and Action mirror the gate pair asked inside OuvrirAjustementAsync for this
            // type.
            AjusterQteCommand = new AppCommand<LigneStockDto>(async dto => await OuvrirAjustementAsync(dto, TypeAjustementStock.AjusterQte))
            {
                Caption = "Ajuster la quantité",
                Icon1Path = "pack://application:,,,/Ressources/Icons/NouveauRegularisation.png",
                ToolTip = "Recale la quantité en stock de ce lot (entrée ou sortie d'ajustement selon le sens)",
                Resource = "Lots",
                Action = "Ajuster",
            };

            // Left out of MoreActionsCommands; the header exposes it as PrimaryCommand.
            AjusterStockCommand = new AppCommand(async () => await OuvrirAjustementParRechercheAsync())
            {
                Caption = "Ajuster le stock",
                Icon1Path = "pack://application:,,,/Ressources/Icons/NouveauRegularisation.png",
                ToolTip = "Cherche un lot (y compris épuisé, à 0) et recale sa quantité en stock, comme un comptage d'inventaire",
                Resource = "Lots",
                Action = "Ajuster",
            };

            // Action "FauxStock" is also the right OuvrirAjustementAsync asks for this type.
            FauxStockCommand = new AppCommand<LigneStockDto>(async dto => await OuvrirAjustementAsync(dto, TypeAjustementStock.FauxStock))
            {
                Caption = "Sortir un faux stock",
                Icon1Path = "pack://application:,,,/Ressources/Icons/IconTrashLarge.png",
                ToolTip = "Sort une quantité de ce lot qui n'existe pas physiquement (ajustement en sortie)",
                Resource = "Lots",
                Action = "FauxStock",
            };

            ModifierLigneEntreeCommand = new AppCommand<LigneStockDto>(async dto => await OuvrirModificationLigneAsync(dto))
            {
                Caption = "Modifier la ligne d'entrée",
                Icon1Path = "pack://application:,,,/Ressources/Icons/iconPencilSquareLarge.png",
                ToolTip = "Corrige le produit, le prix de vente ou le mode vrac de la ligne d'entrée de ce lot",
                Resource = "Lots",
                Action = "ModifierLigne",
            };

            // Carries no Resource or Action; the administrator check inside
            // OuvrirBlocageVenteAsync decides access.
            BloquerVenteCommand = new AppCommand<LigneStockDto>(async dto => await OuvrirBlocageVenteAsync(dto))
            {
                Caption = "Bloquer la vente…",
                Icon1Path = "pack://application:,,,/Ressources/Icons/FalseStatus.png",
                ToolTip = "Administrateur : bloque la sortie de ce lot ou de tout le produit, totalement ou sous un seuil de stock",
            };

            // The row menu of eight commands, without AjusterStockCommand or OpenOrigineCommand.
            MoreActionsCommands = new[] { PreviewBarecodeCommand, PrintBarecodeCommand, PreviewVracBarecodeCommand, PrintVracBarecodeCommand, AjusterQteCommand, FauxStockCommand, ModifierLigneEntreeCommand, BloquerVenteCommand };
        }

        /// <summary>
        /// Hooks the vrac barcode rewrite on existing criteria and on any added later; a null
        /// search view model wires nothing.
        /// </summary>
        private static void BrancherNormalisationCodeBarreVrac(SearchViewModel<StockSet>? searchViewModel)
        {
            if (searchViewModel == null) return;

            foreach (var critere in searchViewModel.SearchCriteria)
                BrancherCritere(critere);

            searchViewModel.SearchCriteria.CollectionChanged += (s, e) =>
            {
                // Only added criteria are hooked. NewItems is null on removals and resets, so
                // those hook nothing.
                foreach (var critere in e.NewItems?.OfType<SearchCriterion<StockSet>>() ?? Enumerable.Empty<SearchCriterion<StockSet>>())
                    BrancherCritere(critere);
            };
        }

        /// <summary>
        /// Reacts only to SearchValue changes on a criterion whose property path ends with
        /// "CodeBarre", compared ordinally and so case-sensitively. Upper-casing first makes the
        /// parse independent of the case typed.
        /// </summary>
        internal static void BrancherCritere(SearchCriterion<StockSet> critere)
        {
            critere.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(SearchCriterion<StockSet>.SearchValue)) return;
                if (!(critere.SelectedProperty?.FullPath?.EndsWith("CodeBarre", StringComparison.Ordinal) ?? false)) return;

                // A successful parse replaces the value. The assignment raises PropertyChanged
                // again and re-enters this handler with the parsed value.
                if (CodeBarreVrac.TryParse(critere.SearchValue?.ToUpperInvariant(), out var codeBarreColonne))
                    critere.SearchValue = codeBarreColonne;
            };
        }

        /// <summary>
        /// Filter supplied from outside. Setting it updates only the search panel's injected
        /// predicate; RefreshPredicate stays as it was until AppliquerFiltres runs again.
        /// </summary>
        public System.Linq.Expressions.Expression<Func<StockSet, bool>>? FiltreHote
        {
            get => _filtreHote;
            set
            {
                _filtreHote = value;
                if (SearchViewModel != null)
                    SearchViewModel.InjectedAndPredicate = PredicatFiltres();
            }
        }
        private System.Linq.Expressions.Expression<Func<StockSet, bool>>? _filtreHote;

        /// <summary>
        /// Combines the active filters with AndAlso in a fixed order (margin, delivery note, host),
        /// or returns null when none is active. With all three active the result is
        /// AndAlso(AndAlso(MargeNegativeLot.Predicat, BlNonJustifie.Predicat), FiltreHote).
        /// </summary>
        private System.Linq.Expressions.Expression<Func<StockSet, bool>>? PredicatFiltres()
        {
            System.Linq.Expressions.Expression<Func<StockSet, bool>>? expr = MargesNegativesSeulement
                ? MargeNegativeLot.Predicat
                : null;

            // Testing the option again here means a toggle still set to true stops filtering once
            // the option is off.
            if (BlSansFactureSeulement && Produits.Lots.BlNonJustifie.Actif)
                expr = expr == null ? Produits.Lots.BlNonJustifie.Predicat : PredicateBuilder.AndAlso(expr, Produits.Lots.BlNonJustifie.Predicat);

            if (_filtreHote != null)
                expr = expr == null ? _filtreHote : PredicateBuilder.AndAlso(expr, _filtreHote);

            return expr;
        }

        private void AppliquerFiltres()
        {
            var expr = PredicatFiltres();
            // RefreshPredicate gets an accept-all lambda rather than null, while the search panel
            // gets null so nothing is injected.
            RefreshPredicate = expr ?? (s => true);
            if (SearchViewModel != null)
                SearchViewModel.InjectedAndPredicate = expr;
        }

        /// <summary>
        /// The page itself loads through the base class. Only page 0 then recounts the alerts, so
        /// paging does not repeat the counts.
        /// </summary>
        protected override async Task LoadPagePKables<TResult>(System.Linq.Expressions.Expression<Func<StockSet, TResult>> selector, int pageIndex, System.Linq.Expressions.Expression<Func<StockSet, bool>>? predicate, List<object>? parameters = null, string searchOrder = "", params string[] includs)
        {
            await base.LoadPagePKables(selector, pageIndex, predicate, parameters, searchOrder, includs);

            if (pageIndex != 0) return;
            try
            {
                // Errors are swallowed and the previous count stays, so a failing count never
                // blocks the page.
                NbLotsMargeNegative = await _stockRepository.CompterLotsMargeNegativeAsync();
            }
            catch
            {
            }

            // Re-read on every first-page load, so toggling the option takes effect on the next
            // refresh.
            BlSansFactureActif = Produits.Lots.BlNonJustifie.Actif;
            if (!BlSansFactureActif)
            {
                NbLotsBlNonJustifies = 0;
                // Set on the field instead of the property, since the setter would rebuild filters
                // and start another refresh from within this load. The notification is raised
                // manually just after.
                _blSansFactureSeulement = false;
                RaisePropertyChanged(nameof(BlSansFactureSeulement));
            }
            else
            {
                try
                {
                    // Queried only while the option is active; a failure keeps the previous count.
                    NbLotsBlNonJustifies = await _stockRepository.CompterLotsBlNonJustifiesAsync();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Loads the detail DTO by id with the fields the grid omits: PPA, SHP, TVA, margin, bonus,
        /// packaging size and the regularisation, client or partner details.
        /// </summary>
        private async Task ConsultEntityAction(LigneStockDto? record)
        {
            if (record == null) return;

            // Each as-cast fits a single entry type, so the entry number and supplier, the motif,
            // the client name and the partner name each relate to one kind of entry.
            var getbyidProjection = await _repository.GetProjectedByIdAsync(s => new LigneStockDto
            {
                Id = s.Id,
                LigneEntreeId = s.LigneEntreeSetId,
                CodeBarre = s.LigneEntreeSet.CodeBarre,
                EntreeType = s.LigneEntreeSet.Entree is EntreeFournisseurSet ? "Fournisseur" :
                             s.LigneEntreeSet.Entree is EntreeInventaireSet ? "Inventaire" :
                             s.LigneEntreeSet.Entree is EntreeRegularisationSet ? "Regularisation" :
                             s.LigneEntreeSet.Entree is BrinoVan.DomainModels.Models.EntreesAchatClientSet ? "Achat Client" :
                             s.LigneEntreeSet.Entree is EntreesEchangeRecuSet ? "Echange Recu" : "Unknown",
                Lot = s.LigneEntreeSet.Lot,
                Expiration = s.LigneEntreeSet.Expiration,
                NomCommercial = s.LigneEntreeSet.Produit.NomCommercial,
                Qte = s.Qte,
                QteInitiale = s.LigneEntreeSet.Qte,
                PrixVente = s.LigneEntreeSet.PrixVente,
                PrixAchat = s.LigneEntreeSet.PrixAchatTtc,
                PrixRevient = s.LigneEntreeSet.Net,
                IsVrac = s.LigneEntreeSet.IsVrac,
                PrixVrac = s.LigneEntreeSet.PrixVrac,
                NbrUnitesParConditionnement = s.LigneEntreeSet.Produit.NbrUnitesParConditionnement,
                Ppa = s.LigneEntreeSet.Ppa,
                Shp = s.LigneEntreeSet.Shp,
                Tva = s.LigneEntreeSet.Tva,
                Marge = s.LigneEntreeSet.MargeReellePourcent,
                ValeurBonus = s.LigneEntreeSet.ValeurBonus,
                TypeBonus = s.LigneEntreeSet.TypeBonus,
                NumeroEntree = (s.LigneEntreeSet.Entree as EntreeFournisseurSet).Numero,
                Fournisseur = (s.LigneEntreeSet.Entree as EntreeFournisseurSet).Fournisseur.Nom,
                Motif = (s.LigneEntreeSet.Entree as EntreeRegularisationSet).Motif,
                ClientName = (s.LigneEntreeSet.Entree as BrinoVan.DomainModels.Models.EntreesAchatClientSet).CLientSet.Nom,
                PharmaciePartenaireName = (s.LigneEntreeSet.Entree as EntreesEchangeRecuSet).PharmaciePartenaireSet.Nom
            }, record.Id);

            // The detail projection does not compute IsBlNonJustifie, so it is copied from the
            // grid record.
            if (getbyidProjection is LigneStockDto dto)
                dto.IsBlNonJustifie = record.IsBlNonJustifie;

            DisplayedEntity = getbyidProjection;
        }

        /// <summary>
        /// Only IsInventoried changes are saved. The row is reloaded and only that flag is copied,
        /// so no other DTO field reaches the database. A row deleted meanwhile is skipped silently.
        /// </summary>
        public override async Task EntityPropertyChangedHandler(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LigneStockDto.IsInventoried))
            {
                if (sender is LigneStockDto stockEntity)
                {
                    var originalEntity = await _repository.GetFirstOrDefaultAsync(s => s.Id == stockEntity.Id);
                    if (originalEntity == null) return;

                    originalEntity.IsInventoried = stockEntity.IsInventoried;
                    await _repository.UpdateAsync(originalEntity);
                }
            }
        }

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/LotsSidebar1.png";

        public string Title => "Lots";

        public ICommand PrimaryCommand => AjusterStockCommand;

        /// <summary>
        /// ??= creates the array on first access and returns the same instance afterwards.
        /// </summary>
        public IEnumerable<ICommand> SecondaryCommands => _secondaryCommands ??= new ICommand[] { RefreshCommand };

        private void PrintBarcodeAction(LigneStockDto ligneStockDto)
        {
            PrintPreviewService.SendToPrinter(ligneStockDto, "Pharmacie");
        }

        /// <summary>
        /// Preview passes "Document" and printing passes "Pharmacie"; the print service decides
        /// what each means.
        /// </summary>
        private void PreviewBarcodeAction(LigneStockDto ligneStockDto)
        {
            PrintPreviewService.Show(ligneStockDto, "Document");
        }

        /// <summary>
        /// Étiquette vrac : écrit "V&lt;codeBarre lot&gt;" (et non l'EAN du produit) avec le
        /// prix unitaire du lot ; refusée si le lot n'est pas vendable à l'unité.
        /// </summary>
        private void PrintOuApercuVrac(LigneStockDto ligneStockDto, bool apercu)
        {
            // A lot qualifies for a vrac label only with IsVrac set and PrixVrac above zero;
            // otherwise the information box is shown and nothing is printed.
            if (ligneStockDto == null) return;
            if (!ligneStockDto.IsVrac || ligneStockDto.PrixVrac <= 0)
            {
                System.Windows.MessageBox.Show("Ce lot n'est pas vendable à l'unité : " +
                    "activez « Vrac » et saisissez le prix unitaire depuis « Modifier la ligne d'entrée ».",
                    "Étiquette vrac", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // The label shows the lot's own barcode prefixed with V (a lot barcode ABC123 prints
            // as VABC123), at PrixVrac for one unit. A null name still gets the vrac suffix.
            var ticket = new VracBarcodeTicket
            {
                NomCommercial = (ligneStockDto.NomCommercial ?? string.Empty) + " (vrac · /U)",
                CodeBarre = "V" + ligneStockDto.CodeBarre,
                PrixVente = ligneStockDto.PrixVrac,
                Qte = 1,
                Expiration = ligneStockDto.Expiration,
            };

            // One ticket for both modes; only the print service call differs.
            if (apercu)
                PrintPreviewService.Show(ticket, "Étiquette vrac");
            else
                PrintPreviewService.SendToPrinter(ticket, "Pharmacie");
        }
    }
}
