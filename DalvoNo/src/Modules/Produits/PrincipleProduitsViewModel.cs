using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Common;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Produits
{
    /// <summary>
    /// ViewModel principal du module Produits — affiche un catalogue unifié
    /// des trois types de produits : Médicaments, Parapharmacie et
    /// Ingrédients (matières premières).
    ///
    ///   • Vue détails INLINE (split-pane) utilisant le template universel
    ///     ProduitDetailsDto + champs spécifiques par type
    ///   • Affichage de la DCI associée (médicaments) et des attributs
    ///     Parapharmacie via ParapharmacieAttributValeur (chargement direct
    ///     via DbContext)
    ///   • Historique des mouvements du produit (filtre + pagination)
    ///   • Liste des clients ayant acheté le produit
    ///   • Fusion de produits doublons (action protégée par privilège)
    /// </summary>
    [SecureResource("PrincipleProduits")]
    public class PrincipleProduitsViewModel : EntityViewModel<ProduitSet, Guid>, IViewModelHeader
    {
        private readonly ProduitsRepository _produitsRepo;
        private readonly Func<Microsoft.EntityFrameworkCore.DbContext> _dbContextFactory;
        private readonly Prism.Services.Dialogs.IDialogService _dialogService;
        /// <summary>Gate privilèges — action critique de fusion.</summary>
        private readonly ICriticalActionGate _gate;

        // ── Mouvements du produit affiché ──────────────────────────────────
        public ObservableCollection<MouvementDto> Mouvements { get; } = new();

        // ── Historique des mouvements : filtre + pagination ─────────────────
        // Token dédié (indépendant du CancellationToken Prism du ViewModel) ;
        // annulé à chaque changement de filtre/produit pour éviter qu'une
        // requête en vol n'écrase les résultats du filtre courant.
        private CancellationTokenSource _historyCts = new();
        private Guid _historyProductId;
        private int _historySkip;
        /// <summary>
        /// Page size for the movement history: each request returns at most this many rows.
        /// </summary>
        private const int HistoryPageSize = 50;
        // ── Historique des clients ──────────────────────────────────────────
        // Même cycle de vie que _historyCts : annulé + recréé à chaque nouveau
        // produit affiché, indépendant du CancellationToken Prism du ViewModel.
        private CancellationTokenSource _clientsCts = new();
        // Same life cycle for the product's details: a newer click cancels the one still loading.
        private CancellationTokenSource _detailCts = new();
        /// <summary>
        /// Maximum number of buyers requested for the clients list.
        /// </summary>
        private const int ClientsTopCount = 100;

        /// <summary>Clients ayant déjà acheté le produit — liste chargée en
        /// arrière-plan après l'affichage de la fiche.</summary>
        public ObservableCollection<ClientAchatDto> ClientsAcheteurs { get; } = new();
        private bool _isClientsLoading;
        public bool IsClientsLoading
        {
            get => _isClientsLoading;
            set => SetProperty(ref _isClientsLoading, value);
        }
        private bool _hasMoreHistory;
        public bool HasMoreHistory
        {
            get => _hasMoreHistory;
            set => SetProperty(ref _hasMoreHistory, value);
        }

        private bool _isLoadingMore;
        public bool IsLoadingMore
        {
            get => _isLoadingMore;
            set => SetProperty(ref _isLoadingMore, value);
        }

        // ── Chargement du panneau détail ───────────────────────────────────
        // True pendant que OnDisplayEntityAsync charge la fiche du produit.
        // La vue affiche un indicateur de chargement au lieu du panneau vide.
        private bool _isDetailLoading;
        public bool IsDetailLoading
        {
            get => _isDetailLoading;
            set => SetProperty(ref _isDetailLoading, value);
        }

        // True pendant toute la durée de LoadMouvementsAsync — y compris le
        // 1er chargement, déclenché depuis OnDisplayEntityAsync. Permet
        // d'afficher un indicateur "Chargement..." distinct de "Aucun
        // mouvement" (sans cet état, ObservableCollection<MouvementDto> vide
        // est indiscernable visuellement d'un produit sans mouvement réel).
        private bool _isHistoryLoading;
        public bool IsHistoryLoading
        {
            get => _isHistoryLoading;
            set => SetProperty(ref _isHistoryLoading, value);
        }

        private string _historyFilter;
        public string HistoryFilter
        {
            get => _historyFilter;
            set
            {
                // SetProperty returns false when the value is unchanged, so choosing the same
                // filter again does not start a new query.
                if (!SetProperty(ref _historyFilter, value)) return;
                // With no product shown (Guid.Empty) the filter is only stored. It is applied at
                // the next LoadMouvementsAsync.
                if (_historyProductId == Guid.Empty) return;
                _historySkip = 0;
                // Vider les résultats du filtre précédent AVANT la requête :
                // sinon les anciennes lignes restent visibles jusqu'à l'arrivée
                // des résultats du nouveau filtre.
                var appDispatcher = Application.Current.Dispatcher;
                // Invoke is synchronous, so the list is empty before the new query starts.
                appDispatcher.Invoke(() => Mouvements.Clear());
                _ = LoadMouvementsAsync(_historyProductId);
            }
        }

        // Le produit actuellement affiché dans la vue détails (inline split-pane)
        private ProduitDetailsDto _displayedProduit;
        public ProduitDetailsDto DisplayedProduit
        {
            get => _displayedProduit;
            set
            {
                SetProperty(ref _displayedProduit, value);
                // Visibility follows the displayed product: null hides the panel, any value shows
                // it.
                IsDetailVisible = value != null;
            }
        }

        private bool _isDetailVisible;
        public bool IsDetailVisible
        {
            get => _isDetailVisible;
            set => SetProperty(ref _isDetailVisible, value);
        }

        // ── IViewModelHeader implémentation ─────────────────────────────────

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ProduitsSidebar1.png";

        public string Title => "Produits";

        /// <summary>
        /// Le premier bouton header reste vide pour ce module.
        /// </summary>
        public ICommand PrimaryCommand => null;

        /// <summary>Boutons secondaires : Fusionner (action unifiée pour les
        /// 3 types de produits : médicaments / parapharmacie / ingrédients).</summary>
        public IEnumerable<ICommand> SecondaryCommands { get; }

        /// <summary>Ouvre le sélecteur de fusion (FusionnerProduitsView) puis,
        /// après validation, demande confirmation avant d'exécuter la fusion.</summary>
        private async Task FusionnerProduitsAction()
        {
            // Transmet le produit actuellement affiché comme vainqueur présélectionné :
            // ouvrir la fusion depuis une fiche charge directement le groupe de doublons
            // de ce produit. Depuis la liste (sans sélection), id vide
            // → comportement inchangé.
            DialogParameters dialogArgs = new();
            // Pass a winner only when a real product is displayed. From the plain list the dialog
            // opens with no preselection.
            if (DisplayedProduit != null && DisplayedProduit.Id != Guid.Empty)
                dialogArgs.Add("winnerId", DisplayedProduit.Id);

            // 1) Sélection des groupes (vainqueur + perdants) — la vue écrit le
            //    résultat Yes + Parameters: winnerId(Guid), winnerName, loserIds(List<Guid>).
            _dialogService.ShowDialog("FusionnerProduitsView", dialogArgs, result =>
            {
                // Any result other than Yes (cancel, close) ends the flow with no change.
                if (result.Result != ButtonResult.Yes) return;

                Guid winnerId = result.Parameters.GetValue<Guid>("winnerId");
                string winnerName = result.Parameters.GetValue<string>("winnerName");
                var loserIds = result.Parameters.GetValue<List<Guid>>("loserIds");
                // With no duplicates selected there is nothing to merge, so no confirmation is
                // shown.
                if (loserIds == null || loserIds.Count == 0) return;

                // 2) Confirmation explicite — les doublons seront désactivés.
                _dialogService.ShowConfirmation(
                    $"Fusionner {loserIds.Count} produit(s) dans « {winnerName} » ?\n\n" +
                    $"Les doublons seront DÉSACTIVÉS (statut Actif décoché) après rattachement de leurs lots en stock, commandes, produits manquants et historique analytique au produit principal.\n\n" +
                    $"Les copies ne sont PAS supprimées (catalogue synchronisé) : elles restent en base mais deviennent invisibles à la vente/scan/recherche. Réversible en re-cochant « Actif ».",
                    "Confirmer la fusion",
                    async confirm =>
                    {
                        // The merge runs only after an explicit "Oui" (OK) on this confirmation.
                        if (confirm.Result != ButtonResult.OK) return;
                        await ExecuteMergeAsync(winnerId, winnerName, loserIds);
                    });
            }, nameof(MessageBoxView));
        }

        /// <summary>Vérifie le privilège de fusion puis demande (Oui/Annuler)
        /// s'il faut régénérer les codes-barres des lots fusionnés avant
        /// d'effectuer la fusion.</summary>
        private async Task ExecuteMergeAsync(Guid winnerId, string winnerName, List<Guid> loserIds)
        {
            // The privilege check comes after both confirmations and before the barcode question.
            // If it is refused, nothing is merged and no further dialog appears.
            if (!await _gate.RequireAsync("PrincipleProduits", "Fusionner")) return;

            // Both answers continue to the merge. Only the regeneration flag depends on the
            // choice.
            _dialogService.ShowConfirmation(
                $"Les lots déjà en stock des produits fusionnés CONSERVENT leur code-barres actuel (celui de l'ancien produit) : ils ne suivent donc plus la politique de codes-barres de « {winnerName} ».\n\n" +
                "Voulez-vous RÉGÉNÉRER ces codes-barres pour les aligner sur « " + winnerName + " » ?\n\n" +
                "• « Oui » : les codes-barres des lots concernés sont régénérés.\n" +
                "• « Annuler » : les lots conservent leur code-barres actuel.\n\n" +
                "Dans les deux cas, la fusion sera effectuée.",
                "Codes-barres des lots",
                async choix => await DoMergeAsync(winnerId, winnerName, loserIds,
                    regenererCodesBarres: choix.Result == ButtonResult.OK));
        }

        private async Task DoMergeAsync(Guid winnerId, string winnerName, List<Guid> loserIds,
            bool regenererCodesBarres)
        {
            try
            {
                // Fusion locale
                var r = await _produitsRepo.MergeProduitsLocallyAsync(winnerId, loserIds, regenererCodesBarres);
                // Rafraîchit la liste
                RefreshCommand.Execute();
                // Close the detail panel, because the displayed product may be one of the
                // deactivated duplicates.
                DisplayedProduit = null;   // la fiche des doublons n'existe plus
                string msg =
                    $"Fusion terminée : {r.CopiesDesactivees} produit(s) fusionné(s) dans « {winnerName} ».\n\n" +
                    $"• Lots re-rattachés : {r.LotsRepointed}\n" +
                    $"• Lignes de commande : {r.LignesCommandeRepointed}\n" +
                    $"• Commandes clients : {r.CommandesClientRepointed}\n" +
                    $"• Produits manquants : {r.ProduitsManquantsRepointed}\n" +
                    $"• Faits ventes : {r.FaitsVentesRepointed}\n" +
                    $"• Faits achats : {r.FaitsAchatsRepointed}\n\n" +
                    "Les copies ont été désactivées (Actif=false), pas supprimées.";

                // The barcode warning appears only when regeneration was requested.
                // r.CodesBarresRegeneres is reported only in that case.
                if (regenererCodesBarres)
                {
                    msg += $"\n\n⚠ {r.CodesBarresRegeneres} code(s)-barres de lot ont été régénérés pour " +
                           $"« {winnerName} ». Les anciens codes-barres ne sont PLUS valides : vous devez " +
                           "remplacer / réimprimer les tickets et étiquettes existants de ces lots.";
                }

                _dialogService.ShowSuccess(msg, "Fusion réussie");
            }
            catch (Exception ex)
            {
                // Any exception from the merge is reported in a dialog instead of propagating out
                // of the dialog callback.
                _dialogService.ShowError(
                    $"La fusion a échoué : {ex.Message}\n\nAucune modification n'a été enregistrée (transaction annulée).",
                    "Échec de la fusion");
            }
        }

        public Prism.Commands.DelegateCommand<ProduitDto> DisplayEntity { get; }
        public Prism.Commands.DelegateCommand CloseDetailCommand { get; }
        public Prism.Commands.DelegateCommand<string> SetFilterCommand { get; }
        public Prism.Commands.DelegateCommand LoadMoreCommand { get; }

        /// <summary>
        /// This is static, so the sidebar entry exists without an instance. Navigation creates the
        /// view model.
        /// </summary>
        public static AppCommand AppCommand { get; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Produits",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ProduitsSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ProduitsSidebar2.png",
            ToolTip = "Ouvre le catalogue unifié des produits (médicaments, parapharmacie, ingrédients)"
        };

        public PrincipleProduitsViewModel(ProduitsRepository produitsRepo, Func<Microsoft.EntityFrameworkCore.DbContext> dbContextFactory, Prism.Services.Dialogs.IDialogService dialogService, ICriticalActionGate gate)
            : base(produitsRepo, p => p.Id)
        {
            _produitsRepo = produitsRepo;
            _dbContextFactory = dbContextFactory;
            _dialogService = dialogService;
            _gate = gate;
            var appDispatcher = Application.Current.Dispatcher;

            SecondaryCommands = new[]
            {
                new AppCommand(async () => await FusionnerProduitsAction()) { Caption = "Fusionner", Icon1Path = "pack://application:,,,/Ressources/Icons/fusionner.png", ToolTip = "Regrouper plusieurs produits doublons — un gagnant absorbe les autres (lots, commandes, historique)" },
            };

            // The command does not await the display task. Overlapping clicks are handled by the
            // token cancellation in the load methods.
            DisplayEntity = new DelegateCommand<ProduitDto>(async dto => await OnDisplayEntityAsync(dto));

            // La fermeture du panneau détail (bouton Retour) doit aussi
            // invalider les chargements en cours (mouvements, clients,
            // pagination) — sinon leurs résultats peuvent encore écraser
            // les collections pendant que le panneau est masqué.
            CloseDetailCommand = new DelegateCommand(() =>
            {
                // Resetting the id turns LoadMoreMouvementsAsync and the HistoryFilter reload into
                // no-ops until another product is displayed.
                _historyProductId = Guid.Empty;
                _historyCts.Cancel();
                _clientsCts.Cancel();
                // Clear synchronously on the UI thread after the cancellations, so a request
                // cancelled here cannot refill the lists afterwards.
                appDispatcher.Invoke(() =>
                {
                    Mouvements.Clear();
                    ClientsAcheteurs.Clear();
                });
                DisplayedProduit = null;
            });
            // Setting the property goes through the HistoryFilter setter, which resets paging and
            // reloads.
            SetFilterCommand = new DelegateCommand<string>(f => HistoryFilter = f);
            // The button is enabled only when more rows exist and no load is running. This matches
            // the guard at the start of LoadMoreMouvementsAsync.
            LoadMoreCommand = new DelegateCommand(
                async () => await LoadMoreMouvementsAsync(),
                () => HasMoreHistory && !IsHistoryLoading && !IsLoadingMore)
                .ObservesProperty(() => HasMoreHistory).ObservesProperty(() => IsHistoryLoading).ObservesProperty(() => IsLoadingMore);

            // Unified list: one row per product, typed after its TPT table (médicament,
            // parapharmacie or ingrédient) as OnDisplayEntityAsync expects.
            CurrentProjector = p => new ProduitDto
            {
                Id = p.Id, NomCommercial = p.NomCommercial, CodeBarre = p.CodeBarre, QteStock = p.QteStock,
                Type = p is SPMedicament ? "Médicament" : p is ParapharmacieSet ? "Parapharmacie" : "Ingrédient"
            };
            RefreshPredicate = p => !p.IsDeleted;
            RefreshCommand.Execute();
        }

        /// <summary>
        /// Affiche la fiche inline (split-pane) d'un produit. Résout le type
        /// concret via les 3 tables dérivées (SPMedicament/ParapharmacieSet/
        /// IngredientPreparationSet), affiche la fiche puis lance en
        /// arrière-plan, sans les attendre :
        ///   1. Les mouvements de stock (LoadMouvementsAsync)
        ///   2. Les clients acheteurs (LoadClientsAcheteursAsync)
        /// Un indicateur (IsDetailLoading) est affiché pendant le chargement
        /// de la fiche.
        /// </summary>
        private async Task OnDisplayEntityAsync(ProduitDto dto)
        {
            // Réinitialise les collections AVANT le chargement — sinon les
            // mouvements et clients du produit précédent restent affichés
            // pendant qu'on charge le suivant.
            if (dto == null) return;
            _detailCts.Cancel();
            _detailCts.Dispose();
            _detailCts = new CancellationTokenSource();
            var ct = _detailCts.Token;
            var appDispatcher = Application.Current.Dispatcher;
            // Clear the previous product's lists before the query. Otherwise they remain visible
            // while the next product is loading.
            appDispatcher.Invoke(() => { Mouvements.Clear(); ClientsAcheteurs.Clear(); });
            IsDetailLoading = true;
            try
            {
                ProduitDetailsDto details = null;
                using (var db = _dbContextFactory())
                {
                    // Résout le type concret via les 3 tables dérivées
                    // (SPMedicament / ParapharmacieSet / IngredientPreparationSet).
                    // ProduitDto côté liste expose le type en string, l'Id
                    // reste celui du produit.
                    switch (dto.Type)
                    {
                        case "Médicament":
                        {
                            var med = await db.Set<SPMedicament>().AsNoTracking()
                                .FirstOrDefaultAsync(m => m.Id == dto.Id);
                            if (med != null)
                            {
                                details = new ProduitDetailsDto
                                {
                                    Id = med.Id,
                                    NomCommercial = med.NomCommercial,
                                    Type = "Médicament",
                                    CodeBarre = med.CodeBarre,
                                    QteStock = med.QteStock,
                                    Description = med.Description,
                                    Dosage = med.Dosage,
                                    Conditionnement = med.Conditionnement,
                                    NbrUnitesParConditionnement = med.NbrUnitesParConditionnement,
                                    CodeCNAS = med.CodeCNAS,
                                    NumeroEnregistrement = med.NumeroEnregistrement,
                                    DateEnregistrementInitial = med.DateEnregistrementInitial,
                                    DateEnregistrementFinal = med.DateEnregistrementFinal,
                                    Remboursable = med.Remboursable,
                                    TauxRemboursement = med.TauxRemboursement,
                                    EstGenerique = med.EstGenerique,
                                    Pays = med.Pays
                                };

                                // Charge la DCI associée (médicaments uniquement) via SyncMirror.
                                // DCI = mirror read-only — lecture en `AsNoTracking()`.
                                if (med.DCIId > 0)
                                {
                                    var dci = await db.Set<DCI>().AsNoTracking()
                                        .FirstOrDefaultAsync(d => d.Id == med.DCIId);
                                    if (dci != null)
                                    {
                                        details.DCI = new DCIDetailsDto
                                        {
                                            Nom = dci.Nom,
                                            Code = dci.Code,
                                            ModeAdministration = FormatDCIEnum(dci.ModeAdministration.ToString()),
                                            Posologie = dci.Posologie,
                                            Grossesse = FormatDCIEnum(dci.Grossesse.ToString()),
                                            Allaitement = FormatDCIEnum(dci.Allaitement.ToString()),
                                            NecessiteOrdonnance = dci.NecessiteOrdonnance,
                                            EstStupefiant = dci.EstStupefiant,
                                            EstPsychotrope = dci.EstPsychotrope,
                                            IndicationsTherapeutiques = dci.IndicationsTherapeutiques ?? new List<string>(),
                                            Contraindications = dci.Contraindications ?? new List<string>(),
                                            EffetsIndesirablesFrequents = dci.EffetsIndesirablesFrequents ?? new List<string>()
                                        };
                                    }
                                }
                            }
                            break;
                        }

                        case "Parapharmacie":
                        {
                            var par = await db.Set<ParapharmacieSet>().AsNoTracking()
                                .Include(p => p.Fabricant)
                                .Include(p => p.AttributValeurs)
                                .ThenInclude(av => av.AttributDefinition)
                                .FirstOrDefaultAsync(p => p.Id == dto.Id);
                            if (par != null)
                            {
                                details = new ProduitDetailsDto
                                {
                                    Id = par.Id,
                                    NomCommercial = par.NomCommercial,
                                    Type = "Parapharmacie",
                                    CodeBarre = par.CodeBarre,
                                    QteStock = par.QteStock,
                                    Description = par.Description,
                                    NbrUnitesParConditionnement = par.NbrUnitesParConditionnement,
                                    FabricantNom = par.Fabricant?.Nom,
                                    Attributs = par.AttributValeurs
                                        .Where(av => !av.IsDeleted && av.AttributDefinition != null)
                                        .Select(av => new AttributValeurDto
                                        {
                                            NomAttribut = av.AttributDefinition.Label,
                                            Valeur = av.ValeurTexte
                                                ?? (av.ValeurNumerique.HasValue ? av.ValeurNumerique.ToString() : null)
                                                ?? (av.ValeurBooleenne.HasValue ? (av.ValeurBooleenne.Value ? "Oui" : "Non") : null)
                                        })
                                        .Where(a => !string.IsNullOrEmpty(a.NomAttribut))
                                        .ToList()
                                };
                            }
                            break;
                        }

                        case "Ingrédient":
                        {
                            var ing = await db.Set<IngredientPreparationSet>().AsNoTracking()
                                .FirstOrDefaultAsync(i => i.Id == dto.Id);
                            if (ing != null)
                            {
                                details = new ProduitDetailsDto
                                {
                                    Id = ing.Id,
                                    NomCommercial = ing.NomCommercial,
                                    Type = "Ingrédient",
                                    CodeBarre = ing.CodeBarre,
                                    QteStock = ing.QteStock,
                                    Description = ing.Description,
                                    FormuleChimique = ing.FormuleChimique,
                                    FormePhysique = ing.FormePhysique.ToString(),
                                    UniteMesure = ing.UniteMesure.ToString()
                                };
                            }
                            break;
                        }
                    }
                }

                // A newer click owns the panel: this product's details and lists are dropped.
                if (ct.IsCancellationRequested) return;
                appDispatcher.Invoke(() =>
                {
                    DisplayedProduit = details;
                });

                // Lance le chargement de l'historique des mouvements + de la
                // liste des clients acheteurs sans les attendre : la fiche est
                // déjà affichée, les listes se remplissent ensuite (indicateurs
                // IsHistoryLoading / IsClientsLoading).
                if (details != null)
                {
                    // Store the id before starting the loads, so later filter changes and "load
                    // more" target this product.
                    _historyProductId = dto.Id;
                    _ = LoadMouvementsAsync(dto.Id);
                    _ = LoadClientsAcheteursAsync(dto.Id);
                }
            }
            finally
            {
                // Runs even when a query throws, so the loading indicator never stays on. After a
                // cancel the flag belongs to the newer call, as for the lists.
                if (!ct.IsCancellationRequested) IsDetailLoading = false;
            }
        }

        /// <summary>Charge les clients ayant déjà acheté ce produit (annulation +
        /// recréation du token à chaque appel — même pattern que
        /// LoadMouvementsAsync ci-dessous, afin qu'une requête obsolète n'écrase
        /// pas les résultats du produit suivant).</summary>
        private async Task LoadClientsAcheteursAsync(Guid productId)
        {
            // Cancel the previous request before replacing the token. Otherwise a slow query for
            // the previous product could still fill ClientsAcheteurs after this one starts.
            _clientsCts.Cancel();
            _clientsCts.Dispose();
            _clientsCts = new CancellationTokenSource();
            var ct = _clientsCts.Token;

            IsClientsLoading = true;
            try
            {
                var clients = await _produitsRepo.GetProduitClientsAsync(productId, ClientsTopCount, ct);
                // The collection is bound to the view, so it is filled on the UI thread. Clearing
                // it again here also removes anything added in between.
                var appDispatcher = Application.Current.Dispatcher;
                appDispatcher.Invoke(() =>
                {
                    ClientsAcheteurs.Clear();
                    foreach (var c in clients) ClientsAcheteurs.Add(c);
                });
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Clear the flag only if this call was not cancelled. The cancelling call has set
                // the flag to true itself and owns it now; clearing it here would hide that call's
                // indicator.
                if (!ct.IsCancellationRequested) IsClientsLoading = false;
            }
        }

        private async Task LoadMouvementsAsync(Guid productId)
        {
            // Each call cancels and replaces _historyCts. Only the latest call keeps a live token,
            // so only its results reach Mouvements.
            _historyCts.Cancel();
            _historyCts.Dispose();
            _historyCts = new CancellationTokenSource();
            var ct = _historyCts.Token;

            // Restart paging from zero. HasMoreHistory stays false until the first page returns,
            // which keeps LoadMoreCommand disabled meanwhile.
            _historySkip = 0;
            HasMoreHistory = false;
            IsHistoryLoading = true;
            try
            {
                // (items, hasAny) ; le filtre (HistoryFilter) est passé
                // directement au service.
                var (items, hasAny) = await _produitsRepo.GetProduitMouvementsPagedAsync(
                    productId, 0, HistoryPageSize, _historyFilter, ct);

                var appDispatcher = Application.Current.Dispatcher;
                appDispatcher.Invoke(() =>
                {
                    Mouvements.Clear();
                    foreach (var item in items) Mouvements.Add(item);
                });

                // Whether more rows exist is decided by the repository's flag, not by comparing
                // the row count with HistoryPageSize.
                HasMoreHistory = hasAny;
                // The next page starts after the rows already shown. For example, a first page of
                // 50 rows gives a skip of 50.
                _historySkip = items.Count;
            }
            catch (OperationCanceledException)
            {
                // Annulé par un changement de filtre/produit plus récent — ignorer.
            }
            finally
            {
                // The same rule applies as for the clients list: after a cancel, IsHistoryLoading
                // belongs to the newer LoadMouvementsAsync call, so only a call that finished
                // without cancellation may clear it.
                if (!ct.IsCancellationRequested) IsHistoryLoading = false;
            }
        }

        private async Task LoadMoreMouvementsAsync()
        {
            // Skip the call while the first page or another page is still loading, or when no
            // product is shown. Without this, two requests could read the same _historySkip and
            // add the same rows twice.
            if (IsHistoryLoading || IsLoadingMore || _historyProductId == Guid.Empty) return;
            IsLoadingMore = true;
            // Reuse the current history token instead of making a new one. A filter change, a new
            // product or closing the panel then cancels this page request as well, so a late page
            // is never appended to another product's or filter's list.
            var ct = _historyCts.Token;
            try
            {
                var (items, hasMore) = await _produitsRepo.GetProduitMouvementsPagedAsync(
                    _historyProductId, _historySkip, HistoryPageSize, _historyFilter, ct);

                var appDispatcher = Application.Current.Dispatcher;
                appDispatcher.Invoke(() =>
                {
                    foreach (var item in items) Mouvements.Add(item);
                });

                HasMoreHistory = hasMore;
                // The offset grows by the rows actually received. For example, 50 + 50 = 100 for
                // the third page, and a short last page of 12 gives 112.
                _historySkip += items.Count;
            }
            catch (OperationCanceledException) { }
            finally
            {
                IsLoadingMore = false;
            }
        }

        /// <summary>
        /// Cancel the in-flight loads before disposing their sources. Otherwise pending queries
        /// could still write to collections of a disposed view model.
        /// </summary>
        public override void Dispose()
        {
            _historyCts.Cancel();
            _historyCts.Dispose();
            _clientsCts.Cancel();
            _clientsCts.Dispose();
            _detailCts.Cancel();
            _detailCts.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Formate un nom d'enum C# (ex: "PER_OS", "AUTORISE_T1_T2",
        /// "INCONNU") en chaîne fr-FR lisible pour le terrain (ex: "Per os
        /// (oral)", "Autorisé (T1-T2)"). Les valeurs d'enum légacy ne
        /// sont pas renommées — on normalise uniquement à l'affichage DCI.
        /// </summary>
        private static string FormatDCIEnum(string raw) => raw switch
        {
            "PER_OS" => "Per os (oral)",
            "SUBLINGUAL" => "Sublingual",
            "IV" => "Intraveineux (IV)",
            "IM" => "Intramusculaire (IM)",
            "SC" => "Sous-cutané (SC)",
            "TOPIQUE" => "Topique",
            "INHALATION" => "Inhalation",
            "RECTAL" => "Rectal",
            "VAGINAL" => "Vaginal",
            "OPHTALMIQUE" => "Ophtalmique",
            "OTOLOGIQUE" => "Otologique",
            "NASAL" => "Nasal",
            "AUTORISE" => "Autorisé",
            "AUTORISE_T1_T2" => "Autorisé (T1-T2)",
            "AUTORISE_T2_T3" => "Autorisé (T2-T3)",
            "DECONSEILLE" => "Déconseillé",
            "CONTRE_INDIQUE" => "Contre-indiqué",
            "CONTRE_INDIQUE_T1" => "Contre-indiqué (T1)",
            "CONTRE_INDIQUE_T2_T3" => "Contre-indiqué (T2-T3)",
            "EVALUER_BENEFICE_RISQUE" => "Évaluer bénéfice/risque",
            "PRUDENCE" => "Prudence",
            "RESTRICTION_AGE" => "Restriction d'âge",
            "AUCUNE" => "Aucune",
            "INCONNU" => "—",
            _ => raw.Replace("_", " ")
        };

        /// <summary>Navigue vers le module Produits depuis la sidebar.</summary>
        private static async Task AppCommandAction()
        {
            // RequestNavigate is marshalled onto the UI dispatcher, so the sidebar command can be
            // run from any thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(PrincipleProduitsView));
            });
        }
    }
}
