/*
 * Keeps the lines of a reimbursed sale in step with the Chifa window's temporary medication list,
 * which is read and edited through ChifaCRUD while the window is driven by UI automation. Grid
 * collection changes are written to an unbounded channel and handled by one consumer loop, one
 * item at a time in posting order. Explicit jobs and synchronisation signals go through the same
 * channel, so they run after anything posted earlier. The class also resolves posologies, recounts
 * returned boxes per lot, and builds insulin and early-delivery alert banners off the UI thread,
 * with a 10-second timeout, before marshalling the results to the dispatcher.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using GarreDex.Core;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Modules.Lots;
using DalvoNo.Modules.Sorties.LignesSorties;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading.Channels;
using DalvoNo.Models;
using Prism.Regions;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Input;
using FlaUI.Core.AutomationElements;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Modules.CHIFA.Exploration;

namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Sale-line view model for the Chifa sheet: lot search is hidden and the "send to Chifa" action is
/// shown.
/// </summary>
public class LigneSortieChifaViewModel : LigneSortieViewModel<LigneSortieChifaSet>
{
    /// <summary>
    /// Obtained once in the constructor; every ChifaCRUD call and each copy of the beneficiary rate
    /// (TauxBenef) goes through it.
    /// </summary>
    private ChifaContext _chifaContext;
    private bool _isDureeFixed;
    /// <summary>
    /// Default treatment duration in days; the FixedDuree setter keeps it at 1 or more.
    /// </summary>
    private int fixedDuree = 10;
    private bool isDefaultPosologie;
    private bool _isAdapteDuree;

    private readonly ChifaMedicamentRepository _chifaMedicamentRepository;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Carries three kinds of items: grid changes (non-null args), a bare TaskCompletionSource used
    /// as a sync signal (null args), and a TravailCanal job (null args).
    /// </summary>
    private readonly Channel<(object, NotifyCollectionChangedEventArgs)> _eventQueue;

    // Retours multiples : quantités retournées par lot et lots déjà régularisés.
    private readonly Dictionary<int, LigneStockDto> _lotsRegularises = new();
    /// <summary>
    /// Per lot id, the number of returned boxes already reflected on the invoice. It is passed to
    /// the planner as the previous count and overwritten after each regularisation.
    /// </summary>
    private readonly Dictionary<int, decimal> _boitesDoublees = new();
    /// <summary>
    /// Re-entrancy guard: Regulariser changes quantities and the collection, which can lead back
    /// into it for the same lot.
    /// </summary>
    private bool _regularisationEnCours;

    /// <summary>
    /// Maps the CNAS code sent to Chifa to the homonym code Chifa kept. Entries are only added, so
    /// a remap applies to every later line with that code for the life of this view model.
    /// </summary>
    private readonly Dictionary<string, string> _codesRetenusParChifa = new();

    public override bool ShowLotSearch => false;
    public override bool ShowEnvoyerVersChifa => true;

    /// <summary>
    /// The channel is created and its reader started before CollectionChanged is subscribed, so the
    /// first grid change already has a consumer.
    /// </summary>
    public LigneSortieChifaViewModel(LigneSortieChifaSetRepository repository, LigneStockMultiLevelSearchViewModel multiLevelSearchViewModel, LigneEntreeRetourMultiLevelSearchViewModel retourMultiLevelSearchViewModel, ChifaMedicamentRepository chifaMedicamentRepository, IDialogService dialogService, IEventAggregator eventAggregator) : base(repository, multiLevelSearchViewModel, retourMultiLevelSearchViewModel, eventAggregator, dialogService)
    {
        // Dialog service pour l'affichage de popup avant d'envoyer
        // les lignes à la facture Chifa
        _dialogService = dialogService;
        // An unbounded channel's TryWrite succeeds until the writer is completed in Dispose.
        _eventQueue = Channel.CreateUnbounded<(object sender, NotifyCollectionChangedEventArgs args)>();
        // Not awaited: the loop runs in the background until Dispose completes the writer and the
        // buffered items are drained.
        ProcessQueueAsync();
        _chifaContext = ChifaContext.GetChifaContext();
        ProjectedEntities.CollectionChanged += OnProjectedEntitiesCollectionChanged;
        // Flattens a stored sale line for the grid. CodeCNAS and DciId come from the product only
        // when it is an SPMedicament, otherwise "" and 0. Origine is the supplier name for a
        // supplier entry, the partner pharmacy for a received exchange, otherwise "".
        CurrentProjector = ligneSortie => new LigneSortieChifaSet
        {
            Id = ligneSortie.Id, Qte = ligneSortie.Qte, PrixVente = ligneSortie.PrixVente, SortieId = ligneSortie.SortieId, LigneEntreesId = ligneSortie.LigneEntreesId, PrixAchat = ligneSortie.PrixAchat,
            Produit = ligneSortie.LigneEntreesSet.Produit.NomCommercial, Lot = ligneSortie.LigneEntreesSet.Lot, Expiration = ligneSortie.LigneEntreesSet.Expiration, CodeBarre = ligneSortie.LigneEntreesSet.CodeBarre,
            CodeCNAS = ligneSortie.LigneEntreesSet.Produit is SPMedicament ? ((SPMedicament)ligneSortie.LigneEntreesSet.Produit).CodeCNAS : "",
            DciId = ligneSortie.LigneEntreesSet.Produit is SPMedicament ? ((SPMedicament)ligneSortie.LigneEntreesSet.Produit).DCIId : 0,
            ProduitId = ligneSortie.LigneEntreesSet.ProduitId,
            IsRembourse = ligneSortie.IsRembourse, IsSubstitue = ligneSortie.IsSubstitue, NumEnrPrescrit = ligneSortie.NumEnrPrescrit,
            IsControleMedical = ligneSortie.IsControleMedical,
            Origine = ligneSortie.LigneEntreesSet.Entree is EntreeFournisseurSet 
                        ? ((EntreeFournisseurSet)ligneSortie.LigneEntreesSet.Entree).Fournisseur.Nom 
                        : ligneSortie.LigneEntreesSet.Entree is EntreesEchangeRecuSet 
                        ? ((EntreesEchangeRecuSet)ligneSortie.LigneEntreesSet.Entree).PharmaciePartenaireSet.Nom 
                        : "",
            NbrUnite = ligneSortie.NbrUnite, Forme = ligneSortie.Forme, NbrFrequencePrise = ligneSortie.NbrFrequencePrise, FrequencePrise = ligneSortie.FrequencePrise,

            TarifRef = ligneSortie.TarifRef, ApplicTR = ligneSortie.ApplicTR, IsLocal = ligneSortie.IsLocal, IsMedic = ligneSortie.IsMedic, Taux = ligneSortie.Taux, IsInfTR = ligneSortie.IsInfTR, MontantPS = ligneSortie.MontantPS, MtAssure = ligneSortie.MtAssure,
            MajLocal = ligneSortie.MajLocal, MajSub = ligneSortie.MajSub, MajInfTR = ligneSortie.MajInfTR,
            Duree = ligneSortie.Duree, NbrUnitesParConditionnement = ligneSortie.NbrUnitesParConditionnement
        };
        _chifaMedicamentRepository = chifaMedicamentRepository;
        FormesPosologieCache.InitialiserAsync(chifaMedicamentRepository);
        // With this false, AddLigneSortie adds new lines to ProjectedEntities instead of running
        // ValiderCommand straight away.
        SaveIfSortieIdIsDefined = false;
        // Static event; it is unsubscribed in Dispose so that the handler does not keep this
        // instance alive.
        ChifaContext.OnAfterDeleteLigneFactureChifa += OnAfterDeleteLigneFactureChifaHandler;
        // Every totals update marks the sheet as modified (see TotalsUpdateRequestedHandler).
        TotalsUpdateRequested += TotalsUpdateRequestedHandler;
        SavePosologieCommand = new AppCommand<LigneSortieChifaSet>(async ls => await SavePosologieAsync(ls))
        {
            ToolTip = "Enregistre la posologie et synchronise le lot CHIFA correspondant"
        };
        // Sends every line currently in the grid, not only the selection.
        EnvoyerVersChifaCommand = new AppCommand(async () => await EnvoyerVersChifaAsync(ProjectedEntities.OfType<LigneSortieChifaSet>()))
        {
            Caption = "Envoyer",
            ToolTip = "Envoyer les lignes vers CHIFA"
        };
    }

    public AppCommand<LigneSortieChifaSet> AppliquerSuggestionLigneCommand { get; set; }

    /// <summary>
    /// HasBeenModified is cleared again only after SaveProjectedEntitesAsync has saved.
    /// </summary>
    private void TotalsUpdateRequestedHandler(object? sender, PropertyChangedEventArgs e)
    {
        HasBeenModified = true;
    }

    /// <summary>
    /// Single consumer: each item is awaited before the next one is read, so reactions and jobs
    /// never overlap. An exception from one item is written to the console and the loop goes on
    /// with the next item.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        await foreach (var (sender, args) in _eventQueue.Reader.ReadAllAsync())
        {
            try
            {
                // Signal de synchronisation : tous les travaux postés avant lui
                // ont été traités, on débloque le demandeur.
                if (sender is TaskCompletionSource<bool> signal && args is null)
                {
                    // The waiter's continuation was created with RunContinuationsAsynchronously,
                    // so it does not run inline on this loop.
                    signal.TrySetResult(true);
                    continue;
                }

                // Travail explicite posé sur le canal : exécuté à son rang dans
                // la file, après tout ce qui précède.
                if (sender is TravailCanal travail && args is null)
                {
                    try
                    {
                        // A failed job is logged, and Fin still completes in the finally block, so
                        // whoever awaits the job is released either way.
                        await travail.Travail();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                    finally
                    {
                        travail.Fin.TrySetResult(true);
                    }

                    continue;
                }

                // Anything other than a signal or a job is a grid change, handled by
                // OnProjectedEntitiesCollectionChangedHandlerAsync.
                await HandleChangeAsync(sender, args);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }

    /// <summary>
    /// Pose un travail Chifa sur le canal sérialisé : il s'exécute dans l'ordre
    /// strict de la file, après les réactions aux changements déjà postées,
    /// jamais en concurrence. Attendez-le hors du thread de l'UI.
    /// </summary>
    private Task ExecuterDansCanalAsync(Func<Task> travail)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller's code off the channel loop
        // once the job finishes.
        var fin = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TryWrite fails only once the writer is completed (after Dispose). The task then
        // completes with false and the job is not run.
        if (!_eventQueue.Writer.TryWrite(new(new TravailCanal(travail, fin), null)))
        {
            fin.TrySetResult(false);
        }

        return fin.Task;
    }

    /// <summary>
    /// Attend que le canal sérialisé ait traité tout ce qui a été posté avant
    /// l'appel : le cas échéant la remise à zéro de la grille, puis les
    /// réactions aux déplacements de lignes. Les opérations de cycle de vie des
    /// factures (modifier, sauvegarder, supprimer) s'y alignent ainsi avant de
    /// toucher la grille — sinon les actions de fond du canal opèrent sur une
    /// facture déjà remplacée.
    /// </summary>
    public Task AttendreCanalChifaAsync()
    {
        // The task completes when the loop reaches this signal, which means every item written
        // before it has been handled.
        var signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _eventQueue.Writer.TryWrite(new(signal, null));
        return signal.Task;
    }

    /// <summary>
    /// Regularisation bookkeeping runs synchronously on the raising thread before the change is
    /// queued, so it is up to date (for example, cleared on Reset) before the Chifa reaction runs.
    /// </summary>
    private void OnProjectedEntitiesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SuivreRegularisations(e);
        _eventQueue.Writer.TryWrite(new(sender, e));
    }

    /// <summary>
    /// Bulk returns and a null lot are ignored. Example: lot 7 already has 2 returned boxes when it
    /// is first registered, so _boitesDoublees[7] = 2 − 1 = 1.
    /// </summary>
    protected override void RetourApplique(Stock.LigneEntrees.LigneStockDto lot, bool enVrac)
    {
        if (enVrac || lot == null)
        {
            return;
        }

        // Un lot déjà retourné ailleurs compte maintenant deux boîtes
        // retournées en tout. Idempotent : seul le premier retour enregistre
        // le doublé.
        if (!_lotsRegularises.ContainsKey(lot.Id))
        {
            // The floor keeps a lot with no returned boxes yet at 0 rather than −1.
            _boitesDoublees[lot.Id] = Math.Max(0m, BoitesEnRetour(lot.Id) - 1m);
        }

        // The stored DTO is what Regulariser passes to AddLigneSortie when the plan is to create a
        // new sale line.
        _lotsRegularises[lot.Id] = lot;
        Regulariser(lot.Id);
    }

    /// <summary>
    /// Boîtes retournées d'un lot — identité du lot : LigneEntreesId.
    /// </summary>
    private decimal BoitesEnRetour(int lotId)
        => ProjectedEntities
           .OfType<LigneSortieChifaSet>()
           .Where(l => l.LigneEntreesId == lotId && l.Qte < 0 && !l.IsVrac)
           .Sum(l => -l.Qte);

    /// <summary>
    /// Vente CNAS du lot susceptible de recevoir la régularisation : lot
    /// préservé, quantité positive, remboursée.
    /// </summary>
    private LigneSortieChifaSet? VenteCnasDuLot(int lotId)
        => ProjectedEntities
           .OfType<LigneSortieChifaSet>()
           .FirstOrDefault(l => l.LigneEntreesId == lotId && l.Qte > 0 && !l.IsVrac && l.IsRembourse);

    /// <summary>
    /// Aligne la facture sur le compte des boîtes retournées : action planifiée
    /// puis écriture des lignes. Ajout/retrait passent par les routines
    /// du parent, afin que la supervision du CHIFA s'aligne.
    /// </summary>
    private void Regulariser(int lotId)
    {
        // Skips the call when a regularisation is already running, or when the lot is not
        // registered as returned.
        if (_regularisationEnCours || !_lotsRegularises.TryGetValue(lotId, out var retourne))
        {
            return;
        }

        _regularisationEnCours = true;
        try
        {
            var boites = BoitesEnRetour(lotId);
            var venteCnas = VenteCnasDuLot(lotId);
            // Inputs: the current returned boxes (for example lines −1 and −2 give 3), the count
            // already accounted for, and the quantity of the lot's reimbursed sale, or null when
            // there is none. The planner decides the action and the quantity.
            var plan = RegularisationRetourChifa.Planifier(
                boites,
                _boitesDoublees.GetValueOrDefault(lotId),
                venteCnas?.Qte);

            switch (plan.Action)
            {
                case ActionRegularisation.Ajouter:
                    // Ajouter adds plan.Quantite to the existing reimbursed sale. For this action
                    // the sale is expected to exist.
                    venteCnas!.Qte += plan.Quantite;
                    break;

                case ActionRegularisation.Creer:
                    // AddLigneSortie creates a line with Qte 1 and makes it the current Entity.
                    // The quantity is overwritten only when the plan asks for something other than
                    // 1 and Entity is indeed a line for this lot.
                    AddLigneSortie(retourne);
                    if (plan.Quantite != 1m && Entity is LigneSortieChifaSet ligneCnas
                                            && ligneCnas.LigneEntreesId == lotId)
                    {
                        ligneCnas.Qte = plan.Quantite;
                    }

                    break;

                case ActionRegularisation.Diminuer:
                    // Unlike Ajouter, Diminuer sets an absolute quantity, not a delta.
                    venteCnas!.Qte = plan.Quantite;
                    break;

                case ActionRegularisation.Retirer:
                    // Removal goes through the parent's command so that its removal logic, and the
                    // Chifa reaction to the Remove event, both run.
                    RemoveLigneSortieCommand.Execute(venteCnas);
                    break;
            }

            // Records the boxes as accounted for. When none remain, the lot is no longer tracked,
            // so later events for it are ignored.
            _boitesDoublees[lotId] = boites;
            if (boites == 0)
            {
                _lotsRegularises.Remove(lotId);
                _boitesDoublees.Remove(lotId);
            }
        }
        finally
        {
            // Reset in finally so that an exception does not leave regularisation blocked for
            // good.
            _regularisationEnCours = false;
        }
    }

    /// <summary>
    /// La régularisation est reportée au tour d'UI suivant, une fois la
    /// collection stabilisée.
    /// </summary>
    private void DiffererRegularisation(int lotId)
    {
        // With no WPF Application (no dispatcher), the recount runs immediately instead of being
        // deferred.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            Regulariser(lotId);
            return;
        }

        // BeginInvoke queues the recount until after the current collection notification has
        // finished.
        dispatcher.BeginInvoke(new Action(() => Regulariser(lotId)));
    }

    private void SuivreRegularisations(NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            // Only Remove and Reset matter here. Removing a tracked return line (negative, not
            // bulk) triggers a deferred recount of its lot; added lines are ignored.
            case NotifyCollectionChangedAction.Remove:
                if (e.OldItems != null)
                {
                    foreach (var line in e.OldItems.OfType<LigneSortieChifaSet>()
                                 .Where(l => l.Qte < 0 && !l.IsVrac && _lotsRegularises.ContainsKey(l.LigneEntreesId)))
                    {
                        DiffererRegularisation(line.LigneEntreesId);
                    }
                }

                break;

            case NotifyCollectionChangedAction.Reset:
                // Chargement ou réinitialisation de la feuille : rien à suivre.
                _lotsRegularises.Clear();
                _boitesDoublees.Clear();
                break;
        }
    }

    public async Task SaveProjectedEntitesAsync()
    {
        // The repository saves the modified lines. If it throws, HasBeenModified stays true.
        await ((LigneSortieChifaSetRepository)_repository).SaveRangeModifiedLigneSortieChifaSets(ProjectedEntities.OfType<LigneSortieChifaSet>());
        HasBeenModified = false;
    }

    /// <summary>
    /// Met à jour la ligne et les lignes de la même prescription (CNAS, PU)
    /// dans la feuille, puis pousse la posologie vers Chifa.
    /// Sans refaire la tarification complète des lignes non concernées.
    /// </summary>
    private async Task SavePosologieAsync(LigneSortieChifaSet ligneSortie)
    {
        if (ligneSortie == null)
        {
            return;
        }

        // Materialised once, so that the database update and the push to Chifa work on the same
        // set of lines.
        var traitement = LignesDuTraitement(ligneSortie).ToList();

        // Only lines already stored (positive Id and SortieId) are updated in the database; new
        // lines reach Chifa through the push only.
        foreach (var ligne in traitement.Where(l => l.Id > 0 && l.SortieId > 0))
        {
            await _repository.UpdateAsync(ligne);
        }

        // Awaited through the channel, so the push runs after any queued grid reactions and not at
        // the same time as them.
        await ExecuterDansCanalAsync(() => PousserPosologieVersChifaAsync(traitement));

        // Raising the totals update also sets HasBeenModified through
        // TotalsUpdateRequestedHandler.
        RaiseOnTotalsUpdateRequested(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Lignes de la feuille formant le même traitement Chifa : la ligne elle-même
    /// plus toutes celles de la même prescription (CNAS, PU).
    /// </summary>
    private IEnumerable<LigneSortieChifaSet> LignesDuTraitement(LigneSortieChifaSet? ligne)
        => ProjectedEntities.OfType<LigneSortieChifaSet>()
               .Where(l => ReferenceEquals(l, ligne) || IsSameTraitementChifa(ligne, l));

    /// <summary>
    /// Two lines share a Chifa lot when they have the same CNAS code and the same unit price.
    /// </summary>
    private static bool MemeLigneOrdonnance(LigneSortieChifaSet a, LigneSortieChifaSet b)
        => a.CodeCNAS == b.CodeCNAS && a.PrixVente == b.PrixVente;

    /// <summary>
    /// A value tuple compares field by field, which RefreshChifa uses to tell whether a line's
    /// posology has changed.
    /// </summary>
    private static (int, double, string, int, string) Posologie(LigneSortieChifaSet l)
        => (l.Duree, l.NbrUnite, l.Forme, l.NbrFrequencePrise, l.FrequencePrise);

    /// <summary>
    /// Pousse vers Chifa chaque couple (CNAS, PU) remboursé déjà présent dans la
    /// grille Chifa, avec les quantités cumulées de ses lignes.
    /// </summary>
    private async Task PousserPosologieVersChifaAsync(IEnumerable<LigneSortieChifaSet> lignes)
    {
        // Each grid entry is a ';'-separated string: field 0 is the CNAS code and field 1 the
        // price.
        List<string> grille = ChifaCRUD.GetListMedicamentTemp(_chifaContext).ToList();
        // Distinct (code, price) keys of the reimbursed lines that have a code. Example: two lines
        // X/250 and one line X/300 give two keys.
        List<(string Cnas, decimal Prix)> cles = lignes
                .Where(l => l.IsRembourse && !string.IsNullOrEmpty(l.CodeCNAS))
                .Select(l => (l.CodeCNAS, l.PrixVente))
                .Distinct()
                .ToList();

        foreach (var (codeCnas, prix) in cles)
        {
            // Keys not already in the Chifa grid are skipped: this method only updates existing
            // lots and never adds one.
            if (!grille.Any(g =>
            {
                string[] p = g.Split(';');
                return p.Length > 1 && p[0] == codeCnas && decimal.TryParse(p[1], out var gp) && gp == prix;
            }))
            {
                continue;
            }

            // Quantities are recomputed from every grid line with the key, not only the lines
            // passed in. Example: X/250 lines of 2 and 1 give lot Qte 3.
            var lignesDuPrix = ProjectedEntities.OfType<LigneSortieChifaSet>()
                .Where(l => l.IsRembourse && l.CodeCNAS == codeCnas && l.PrixVente == prix)
                .ToList();
            var lotChifa = (await _chifaMedicamentRepository.GetLotsChifaFromLigneSortiesAsync(lignesDuPrix)).FirstOrDefault();

            if (lotChifa != null)
            {
                lotChifa.Qte = (int)lignesDuPrix.Sum(l => l.Qte);
                lotChifa.QteRemboursee = (int)lignesDuPrix.Sum(l => l.QteRemboursee);
                lotChifa.Prix = prix;
                // The form is replaced by the name the grid knows; when it is not resolved, the
                // lot's own form is kept.
                lotChifa.Forme = await _chifaMedicamentRepository.ResoudreFormePosologieAsync(lotChifa.Forme) ?? lotChifa.Forme;
                await ChifaCRUD.UpdateLotChifa(_chifaContext, lotChifa);
            }
        }
    }

    private async Task HandleChangeAsync(object? sender, NotifyCollectionChangedEventArgs args)
    {
        await OnProjectedEntitiesCollectionChangedHandlerAsync(sender, args);
    }

    private void OnAfterDeleteLigneFactureChifaHandler(object? sender, EventArgs e)
    {
        // The IsSupprimerInvokedByApp flag separates deletions made by this app from deletions
        // made in the Chifa window.
        if (!ChifaCRUD.IsSupprimerInvokedByApp)
        {
            // Deletion initiated externally from Chifa main window
            if (sender is List<LotChifa> ll)
            {
                // Each deleted lot removes the grid lines with the same code and price. Those
                // removals raise CollectionChanged and are queued like any other removal.
                foreach (var lot in ll)
                {
                    var lignes = ProjectedEntities.OfType<LigneSortieChifaSet>()
                                          .Where(l => l.CodeCNAS == lot.CodeCnas && l.PrixVente == lot.Prix)
                                          .ToList();

                    foreach (var lst in lignes)
                    {
                        ProjectedEntities.Remove(lst);
                    }
                }
            }
        }

        // Requested after every deletion, whichever side made it.
        ChifaCRUD.RaiseCodeBarreInputRequestedEvent();
    }

    public async Task EnvoyerVersChifaAsync(IEnumerable<LigneSortieChifaSet> ligneSortieSets)
    {
        var chifaCRUD = new ChifaCRUD();
        // The temporary list is emptied first, so sending rebuilds it from the grid lines alone.
        await ChifaCRUD.ViderLaListeTempChifaAsync(_chifaContext);

        foreach (LigneSortieChifaSet ligne in ligneSortieSets)
        {
            // Codes are remapped before the lots are built, so a code Chifa previously swapped is
            // sent under the code it kept.
            ligne.CodeCNAS = CodeCnasPourChifa(ligne.CodeCNAS);
        }

        var lots = await _chifaMedicamentRepository.GetLotsChifaFromLigneSortiesAsync(ligneSortieSets);

        AutomationElement chifaMainWindow = ChifaContext.ChifaMainWindow;
        // The Chifa window gets focus before the automated entry starts.
        chifaMainWindow.Focus();

        foreach (var lot in lots)
        {
            // Un lot qui a déjà sa posologie la conserve : seuls les lots
            // sans posologie reçoivent les valeurs par défaut.
            if (!ADejaPosologieLot(lot))
            {
                // Defaults: FixedDuree days, once a day, one unit.
                lot.Duree = FixedDuree;
                lot.FrequenceDePrises = 1;
                lot.CycleDePrise = "fois par jour";
                lot.NombreUniteMedicament = 1;
            }

            // Forme : priorité à la forme déjà enregistrée et encore connue
            // de la grille Chifa, sinon le défaut du fabricant, sinon une
            // forme de secours.
            lot.Forme = await _chifaMedicamentRepository.ResoudreFormePosologieAsync(lot.Forme)
                        ?? await _chifaMedicamentRepository.GetPosologieFormeParDefautAsync(lot.CodeCnas)
                        ?? "Comprimé(s)";

            // The lines behind a lot are matched on code and price, after the remapping at the top
            // of the method.
            var lignesDuLot = ProjectedEntities.OfType<LigneSortieChifaSet>()
                .Where(l => l.CodeCNAS == lot.CodeCnas && l.PrixVente == lot.Prix)
                .ToList();

            // Adding the lot can switch lot.CodeCnas and these lines to a homonym code; the loop
            // below then reads the final lot values.
            await AjouterLotChifaAsync(lot, lignesDuLot);

            foreach (var ligneSortie in lignesDuLot)
            {
                AppliquerDonneesTarifaires(ligneSortie, lot);
                ligneSortie.Duree = lot.Duree;
                ligneSortie.NbrFrequencePrise = lot.FrequenceDePrises;
                ligneSortie.FrequencePrise = lot.CycleDePrise;
                ligneSortie.Forme = lot.Forme;
                ligneSortie.NbrUnite = lot.NombreUniteMedicament;
                // If the reimbursement check fails, the line keeps its current IsRembourse.
                ligneSortie.IsRembourse = HasLotChifaBeenRembourse(lot, ligneSortie.IsRembourse);
            }
        }
    }

    /// <summary>
    /// Renseigne la ligne de sortie avec la tarification de son lot Chifa
    /// (produit local, médicament, tarif de référence, taux du bénéficiaire).
    /// </summary>
    private void AppliquerDonneesTarifaires(LigneSortieChifaSet ligneSortie, LotChifa lotChifa)
    {
        ligneSortie.IsMedic = lotChifa.IsMedic;
        ligneSortie.IsLocal = lotChifa.IsLocal;
        ligneSortie.TarifRef = lotChifa.TarifRef;
        // ApplicTR is set to true for every line tariffed this way.
        ligneSortie.ApplicTR = true;
        // The rate is the beneficiary's, taken from the Chifa context, not the lot's.
        ligneSortie.Taux = _chifaContext.TauxBenef;
        // Compared after rounding to 2 decimals. Example: price 120.004 against a reference of
        // 120.00 gives true. A zero reference gives false.
        ligneSortie.IsInfTR = lotChifa.TarifRef > 0 && Math.Round(lotChifa.Prix, 2) <= Math.Round(lotChifa.TarifRef, 2);
    }

    public override void Dispose()
    {
        // Unsubscribing the static event first stops outside deletions from reaching a disposed
        // instance.
        ChifaContext.OnAfterDeleteLigneFactureChifa -= OnAfterDeleteLigneFactureChifaHandler;
        // Completing the writer lets ReadAllAsync finish once the buffered items are read, which
        // ends the consumer loop.
        _eventQueue.Writer.TryComplete();
        ProjectedEntities.CollectionChanged -= OnProjectedEntitiesCollectionChanged;
        base.Dispose();
    }

    public override async Task EntityPropertyChangedHandler(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is LigneSortieChifaSet entity)
        {
            // A return line of a tracked lot whose quantity drops to 0 or below triggers a recount
            // of its boxes.
            if (e.PropertyName == nameof(LigneSortieChifaSet.Qte) && entity.Qte <= 0
                && !entity.IsVrac && _lotsRegularises.ContainsKey(entity.LigneEntreesId))
            {
                // La régularisation compte les boîtes, pas les lignes.
                DiffererRegularisation(entity.LigneEntreesId);
            }

            SynchroniserPosologieTraitement(entity, e.PropertyName);

            if (e.PropertyName == nameof(LigneSortieChifaSet.Qte))
            {
                // Editing Qte makes the whole quantity reimbursed. Example: Qte 3 gives
                // QteRemboursee 3 and QteNonRembourse 0.
                entity.QteRemboursee = entity.Qte;
                entity.QteNonRembourse = 0;
            }

            if (e.PropertyName == nameof(LigneSortieChifaSet.QteRemboursee))
            {
                // Ne jamais rembourser plus que servi.
                if (entity.Qte < entity.QteRemboursee)
                {
                    // Example: Qte 2 with QteRemboursee 5 is brought down to 2.
                    entity.QteRemboursee = entity.Qte;
                }

                // A reimbursed quantity of 0 clears IsRembourse.
                entity.IsRembourse = entity.QteRemboursee > 0;
            }

            // The lot test is met only when a grid line has the entity's LigneEntreesId, which
            // limits the refresh to lines present in the grid.
            if (e.PropertyName == nameof(LigneSortieChifaSet.QteRemboursee)
                && ProjectedEntities.OfType<LigneSortieChifaSet>().Any(l => l.LigneEntreesId == entity.LigneEntreesId))
            {
                // Both filtered views are refreshed so the line moves between the reimbursed and
                // non-reimbursed lists.
                LigneSortieRembourseViewSource.View.Refresh();
                LigneSortieNonRembourseViewSource.View.Refresh();
                // Posted to the channel so the refresh cannot interleave with a queued collection
                // reaction; not awaited, so a change raised from the channel cannot wait on itself.
                _ = ExecuterDansCanalAsync(() => RefreshChifa(_chifaContext, entity));
            }
        }
    }

    private async Task OnProjectedEntitiesCollectionChangedHandlerAsync(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Runs on the channel loop. For each removed line with a code, RefreshChifa recomputes the
        // lot from the remaining lines, so the lot is reduced or deleted. Move and Replace are not
        // handled.
        if (e.Action == NotifyCollectionChangedAction.Remove)
        {
            foreach (LigneSortieChifaSet? el in e.OldItems.OfType<LigneSortieChifaSet>())
            {
                if (!string.IsNullOrEmpty(el.CodeCNAS))
                {
                    // ConfigureAwait(false): the rest of the loop can continue off the UI thread.
                    await RefreshChifa(_chifaContext, el).ConfigureAwait(false);
                }
            }
        }
        else if (e.Action == NotifyCollectionChangedAction.Add)
        {
            foreach (LigneSortieChifaSet ligneSortie in e.NewItems.OfType<LigneSortieChifaSet>())
            {
                if (!string.IsNullOrEmpty(ligneSortie.CodeCNAS))
                {
                    // A line added to a sale that is already saved is attached to it.
                    if (SortieSet is not null && SortieSet.Id > 0)
                    {
                        ligneSortie.SortieId = SortieSet.Id;
                    }

                    ligneSortie.Taux = _chifaContext.TauxBenef;
                    await RefreshChifa(_chifaContext, ligneSortie).ConfigureAwait(false);
                }
            }
        }
        else if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // Vider les listes de l'app CHIFA
            await ChifaCRUD.ViderLaListeTempChifaAsync(_chifaContext);
        }
    }

    public override bool ShowChifaInvoiceOptions => true;

    public bool IsDureeFixed
    {
        get => _isDureeFixed;
        set
        {
            // Switching fixed duration on turns adapted duration off; switching it off leaves
            // adapted duration as it is.
            if (SetProperty(ref _isDureeFixed, value) && value)
            {
                // Exclusion mutuelle avec la durée adaptée
                IsAdapteDuree = false;
            }
        }
    }

    public int FixedDuree
    {
        get => fixedDuree;
        set
        {
            // Example: typing 0 when the value is already 1 leaves the field unchanged, so
            // SetProperty returns false. The extra notification pushes 1 back to the input.
            var plancher = value < 1 ? 1 : value;
            if (!SetProperty(ref fixedDuree, plancher) && plancher != value)
                // Valeur inchangée mais ramenée au plancher : rafraîchit la saisie.
                RaisePropertyChanged(nameof(FixedDuree));
        }
    }

    public bool IsDefaultPosologie
    {
        get => isDefaultPosologie;
        set
        {
            SetProperty(ref isDefaultPosologie, value);
        }
    }

    /// <summary>
    /// Durée adaptée aux produits délivrés, recalculée pour toutes les lignes
    /// et repoussée vers Chifa à l'activation.
    /// </summary>
    public bool IsAdapteDuree
    {
        get => _isAdapteDuree;
        set
        {
            // Nothing happens when the value does not change.
            if (!SetProperty(ref _isAdapteDuree, value))
            {
                return;
            }

            // DureeEditable is derived from this flag and needs its own notification.
            RaisePropertyChanged(nameof(DureeEditable));

            if (value)
            {
                // Exclusion mutuelle avec la durée fixe
                IsDureeFixed = false;
                RecalculerToutesLesDureesAdaptees();

                // Le mode est global à la saisie : toutes les posologies en
                // cours sont repoussées, pas seulement les saisies suivantes.
                var lignes = ProjectedEntities.OfType<LigneSortieChifaSet>().ToList();
                // Snapshot taken on the calling thread. The push is posted to the channel and not
                // awaited, so the setter does not block.
                _ = ExecuterDansCanalAsync(() => PousserPosologieVersChifaAsync(lignes));
            }
        }
    }

    public bool DureeEditable => !IsAdapteDuree;

    protected override bool AdapteDureeSelonPosologie => IsAdapteDuree;

    public ICommand SavePosologieCommand { get; }

    public ObservableCollection<AlerteEligibilite> AlertesEligibilite { get; } = new();

    public bool HasAlertesEligibilite => AlertesEligibilite.Count > 0;

    /// <summary>
    /// Both checks are started without waiting; each cancels its own previous run.
    /// </summary>
    protected override void RecalculerAlertesEcran()
    {
        _ = RecalculerEligibiliteAsync();
        _ = RecalculerInsulineAsync();
    }

    public ObservableCollection<AlerteInsuline> AlertesInsuline { get; } = new();

    public bool HasAlertesInsuline => AlertesInsuline.Count > 0;

    private CancellationTokenSource? _insulineCts;

    /// <summary>
    /// Factories, so that each load opens its own contexts.
    /// </summary>
    private readonly Services.ControleInsulineRepository _insulineRepository = new(
        () => new AppDbContext(),
        () => new Models.ChifaOfficineContext());

    /// <summary>
    /// Contrôle CNAS de l'insuline selon le profil du bénéficiaire (date de
    /// naissance et traitement spécifique). Appliqué à l'affichage.
    /// </summary>
    private async Task RecalculerInsulineAsync()
    {
        // A newer run replaces the older one: the old token is cancelled and the field cleared.
        _insulineCts?.Cancel();
        _insulineCts?.Dispose();
        _insulineCts = null;

        var lignes = ProjectedEntities.OfType<LigneSortieChifaSet>()
                                      .Where(l => !string.IsNullOrWhiteSpace(l.CodeCNAS))
                                      .ToList();

        // The client comes from the sale only when it is a SortieVenteSetBase; otherwise the id is
        // 0.
        var clientId = (SortieSet as SortieVenteSetBase)?.ClientSetId ?? 0;

        if (clientId <= 0 || lignes.Count == 0)
        {
            // No client or no coded line: existing insulin alerts are cleared.
            ViderInsuline(lignes);
            return;
        }

        // The load is cancelled after 10 seconds.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        _insulineCts = cts;

        Services.ContexteInsuline contexte;
        try
        {
            var codes = lignes.Select(l => l.CodeCNAS.Trim()).Distinct().ToList();
            // The load runs on the thread pool, away from the UI thread.
            contexte = await Task.Run(() => _insulineRepository.ChargerAsync(clientId, codes, cts.Token), cts.Token);
        }
        catch
        {
            // Any failure, including the timeout or cancellation, leaves the current alerts as
            // they are.
            return; // Bandeau insuline indisponible : jamais bloquant
        }

        // If a newer run replaced the token during the await, this result is out of date and
        // dropped.
        if (_insulineCts != cts)
        {
            return;
        }

        var age = ControleInsulineCnas.AgeEnAnnees(contexte.DateNaissance, DateTime.Today);
        var exemptee = ControleInsulineCnas.EstCouverte(age, contexte.InsulineDansTraitementSpecifique);

        var alertes = new List<AlerteInsuline>();
        foreach (var ligne in lignes)
        {
            // A line is flagged only when the profile is not exempt and its trimmed code is one of
            // the insulin codes.
            var concernee = !exemptee
                            && contexte.CodesCnasInsuline.Contains(ligne.CodeCNAS.Trim());

            var nom = string.IsNullOrWhiteSpace(ligne.Produit) ? ligne.CodeCNAS : ligne.Produit;
            var message = concernee ? ControleInsulineCnas.Message(nom, age) : null;

            if (ligne.AlerteInsulineCnas != message)
            {
                // Line properties are set on the UI thread, and only when the message changes.
                Application.Current.Dispatcher.Invoke(() => ligne.AlerteInsulineCnas = message);
            }

            // One banner alert per product name, however many lines it has.
            if (message != null && !alertes.Any(a => a.NomProduit == nom))
            {
                alertes.Add(new AlerteInsuline(nom, message));
            }
        }

        AppliquerInsuline(alertes);
    }

    private void AppliquerInsuline(List<AlerteInsuline> alertes)
    {
        // Messages compared in order: an identical list skips the UI update.
        if (AlertesInsuline.Count == alertes.Count && AlertesInsuline.Select(a => a.Message).SequenceEqual(alertes.Select(a => a.Message)))
        {
            return;
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            AlertesInsuline.Clear();
            foreach (var alerte in alertes)
            {
                AlertesInsuline.Add(alerte);
            }

            RaisePropertyChanged(nameof(HasAlertesInsuline));
        });
    }

    private void ViderInsuline(List<LigneSortieChifaSet> lignes)
    {
        // Skips the dispatcher call when there is nothing to clear.
        var alertesSurLignes = lignes.Any(l => l.HasAlerteInsulineCnas);
        if (AlertesInsuline.Count == 0 && !alertesSurLignes)
        {
            return;
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var ligne in lignes)
            {
                ligne.AlerteInsulineCnas = null;
            }

            AlertesInsuline.Clear();
            RaisePropertyChanged(nameof(HasAlertesInsuline));
        });
    }

    /// <summary>
    /// Délivrabilité anticipée CHIFA : une alerte par produit remboursé
    /// dont le traitement précédemment délivré est encore en cours.
    /// </summary>
    private CancellationTokenSource? _eligibiliteCts;

    private readonly FactureExplorationRepository _eligibiliteRepository = new(
        () => new Models.ChifaOfficineContext());

    private async Task RecalculerEligibiliteAsync()
    {
        _eligibiliteCts?.Cancel();
        _eligibiliteCts?.Dispose();
        _eligibiliteCts = null;

        // The patient's identifier comes from the card state; no card or an empty number clears
        // the alerts.
        var nss = Services.CarteChifaState.Carte?.NSS?.Trim();

        // Only reimbursed lines with a code are checked.
        var lignes = ProjectedEntities.OfType<LigneSortieChifaSet>()
                                      .Where(l => l.IsRembourse && !string.IsNullOrWhiteSpace(l.CodeCNAS))
                                      .ToList();

        if (string.IsNullOrEmpty(nss) || lignes.Count == 0)
        {
            ViderEligibilite();
            return;
        }

        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        _eligibiliteCts = cts;

        Dictionary<string, DerniereDelivrance> dernieres;
        try
        {
            var codes = lignes.Select(l => l.CodeCNAS.Trim()).Distinct().ToList();
            dernieres = await Task.Run(() => _eligibiliteRepository.GetDernieresDelivrancesAsync(nss, codes, cts.Token), cts.Token);
        }
        catch
        {
            return; // Bandeau d'alerte indisponible : jamais bloquant
        }

        if (_eligibiliteCts != cts)
        {
            return;
        }

        var aujourdhui = DateOnly.FromDateTime(DateTime.Today);
        var alertes = new List<AlerteEligibilite>();
        foreach (var ligne in lignes)
        {
            // A product with no previous delivery raises no alert.
            if (!dernieres.TryGetValue(ligne.CodeCNAS.Trim(), out var dernier))
            {
                continue;
            }

            var resultat = EligibiliteDelivrance.Evaluer(dernier, aujourdhui);
            if (resultat.Statut != StatutEligibilite.TraitementEnCours)
            {
                continue; // Les autres statuts restent muets
            }

            var nom = string.IsNullOrWhiteSpace(ligne.Produit) ? ligne.CodeCNAS : ligne.Produit;
            var message = EligibiliteDelivrance.Message(resultat, nom);
            // Duplicate messages are dropped.
            if (message is not null && !alertes.Any(a => a.Message == message))
            {
                alertes.Add(new AlerteEligibilite(nom, resultat.JoursRestants, message));
            }
        }

        AppliquerEligibilite(alertes);
    }

    private void AppliquerEligibilite(List<AlerteEligibilite> alertes)
    {
        // Inchangé ⇒ rien à rafraîchir : la bande du bas est recalculée à
        // chaque changement du panier, elle ne doit pas en faire autant.
        if (AlertesEligibilite.Count == alertes.Count
            && AlertesEligibilite.Select(a => a.Message).SequenceEqual(alertes.Select(a => a.Message)))
        {
            return;
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            AlertesEligibilite.Clear();
            // Shown soonest first, ordered by days remaining.
            foreach (var alerte in alertes.OrderBy(a => a.JoursRestants))
            {
                AlertesEligibilite.Add(alerte);
            }

            RaisePropertyChanged(nameof(HasAlertesEligibilite));
        });
    }

    private void ViderEligibilite()
    {
        if (AlertesEligibilite.Count == 0)
        {
            return;
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            AlertesEligibilite.Clear();
            RaisePropertyChanged(nameof(HasAlertesEligibilite));
        });
    }

    /// <summary>
    /// Une posologie déjà renseignée (durée, nombre d'unités, forme) n'est
    /// jamais écrasée par la saisie de durée ni par un défaut — ni ligne,
    /// ni lot.
    /// </summary>
    private static bool ADejaPosologie(LigneSortieChifaSet l) => l.Duree > 0 && l.NbrUnite > 0 && !string.IsNullOrEmpty(l.Forme);

    /// <summary>
    /// Same test as ADejaPosologie, applied to a Chifa lot.
    /// </summary>
    private static bool ADejaPosologieLot(LotChifa lot) => lot.Duree > 0
                                                           && lot.NombreUniteMedicament > 0
                                                           && !string.IsNullOrEmpty(lot.Forme);

    /// <summary>
    /// Posologie de la ligne, sans toucher au lot Chifa : reprise de la posologie
    /// déjà connue, sinon saisie manuelle ou valeurs par défaut.
    /// </summary>
    private async Task<PosologieResult> ResoudrePosologieAsync(LigneSortieChifaSet ligneSortie, string nomMedicament)
    {
        // A complete posology is reused; a missing frequency count becomes 1 and a missing cycle
        // becomes "fois par jour".
        if (ADejaPosologie(ligneSortie))
        {
            return new PosologieResult
            {
                Duree = ligneSortie.Duree,
                FrequenceDePrises = ligneSortie.NbrFrequencePrise > 0 ? ligneSortie.NbrFrequencePrise : 1,
                CycleDePrise = string.IsNullOrEmpty(ligneSortie.FrequencePrise) ? "fois par jour" : ligneSortie.FrequencePrise,
                // Forme plus connue de la grille Chifa : le défaut du fabricant
                // remplace plutôt qu'une forme mise en dur.
                Forme = await _chifaMedicamentRepository.ResoudreFormePosologieAsync(ligneSortie.Forme)
                        ?? await _chifaMedicamentRepository.GetPosologieFormeParDefautAsync(ligneSortie.CodeCNAS)
                        ?? "Comprimé(s)",
                NombreUniteMedicament = ligneSortie.NbrUnite
            };
        }

        // The dialog is shown unless both the default posology and the fixed duration are on.
        if (!IsDefaultPosologie || !IsDureeFixed)
        {
            var formeCompleteHybride = await _chifaMedicamentRepository.GetPosologieFormeParDefautAsync(ligneSortie.CodeCNAS);
            // The dialog gets the fixed duration, whether it is fixed, the product name and the
            // default form. A null result falls through to the defaults below.
            var saisie = await Win32DialogHelper.ShowPosologieAsync(ChifaContext.app!.MainWindowHandle, FixedDuree, IsDureeFixed, nomMedicament, formeCompleteHybride);
            if (saisie != null)
            {
                saisie.Forme = await _chifaMedicamentRepository.ResoudreFormePosologieAsync(saisie.Forme) ?? saisie.Forme;
                return saisie;
            }
        }

        // Defaults: FixedDuree days, once a day, one unit, with the product's default form or
        // "Comprimé(s)".
        var formeComplete = await _chifaMedicamentRepository.GetPosologieFormeParDefautAsync(ligneSortie.CodeCNAS);
        return new PosologieResult
        {
            Duree = FixedDuree, CycleDePrise = "fois par jour", Forme = formeComplete ?? "Comprimé(s)",
            FrequenceDePrises = 1, NombreUniteMedicament = 1
        };
    }

    /// <summary>
    /// The same values go to the lot and to the line, so both send the same posology.
    /// </summary>
    private static void AppliquerPosologie(LigneSortieChifaSet ligneSortie, LotChifa lotChifa, PosologieResult result)
    {
        lotChifa.Duree = result.Duree;
        lotChifa.FrequenceDePrises = result.FrequenceDePrises;
        lotChifa.CycleDePrise = result.CycleDePrise;
        lotChifa.Forme = result.Forme;
        lotChifa.NombreUniteMedicament = result.NombreUniteMedicament;

        ligneSortie.Duree = result.Duree;
        ligneSortie.NbrFrequencePrise = result.FrequenceDePrises;
        ligneSortie.FrequencePrise = result.CycleDePrise;
        ligneSortie.Forme = result.Forme;
        ligneSortie.NbrUnite = result.NombreUniteMedicament;
    }

    /// <summary>
    /// Code CNAS sous lequel la ligne doit être vendue à Chifa. Inconnu ⇒ code
    /// de tarification.
    /// </summary>
    private string CodeCnasPourChifa(string? codeCnas)
        => codeCnas is not null && _codesRetenusParChifa.TryGetValue(codeCnas, out var retenu) ? retenu : codeCnas;

    /// <summary>
    /// État de la grille Chifa. null si la grille n'est pas lisible.
    /// </summary>
    private List<string>? LireGrilleChifa()
    {
        // Any read failure gives null, which disables homonym detection.
        try { return ChifaCRUD.GetListMedicamentTemp(_chifaContext).ToList(); }
        catch { return null; }
    }

    /// <summary>
    /// Ajoute le lot et détecte un possible basculement Chifa vers un code
    /// homonyme : le code retenu devient alors le code de vente des lignes
    /// du lot.
    /// </summary>
    private async Task<bool> AjouterLotChifaAsync(LotChifa lotChifa,
                                                  IReadOnlyCollection<LigneSortieChifaSet> lignes)
    {
        // Snapshot before the add, so the grid can be compared before and after.
        var avant = LireGrilleChifa();

        await ChifaCRUD.AddLotChifa(_chifaContext, lotChifa);

        // Without a first snapshot the switch cannot be detected; the lot was added anyway.
        if (avant is null)
        {
            return false;
        }

        var codeEnvoye = lotChifa.CodeCnas;
        // The snapshots are compared to find the code Chifa kept for this price. The swap is
        // accepted only if the repository confirms the two codes are homonyms.
        var codeRetenu = CodeRetenuParChifa.Determiner(avant, LireGrilleChifa(), codeEnvoye, lotChifa.Prix);
        if (codeRetenu is null || !await _chifaMedicamentRepository.SontHomonymesAsync(codeEnvoye, codeRetenu))
        {
            return false;
        }

        // Remembered so that later lines and sends use the kept code.
        _codesRetenusParChifa[codeEnvoye] = codeRetenu;
        foreach (var ligne in lignes)
        {
            ligne.CodeCNAS = codeRetenu;
        }

        lotChifa.CodeCnas = codeRetenu;

        // La tarification se recopie depuis le lot sous le code retenu.
        var tarifRetenu = (await _chifaMedicamentRepository.GetLotsChifaFromLigneSortiesAsync(lignes)).FirstOrDefault();
        if (tarifRetenu != null)
        {
            lotChifa.TarifRef = tarifRetenu.TarifRef;
            lotChifa.IsLocal = tarifRetenu.IsLocal;
            lotChifa.IsMedic = tarifRetenu.IsMedic;
        }

        // true tells the caller that the lines' tariff data must be applied again.
        return true;
    }

    public async Task RefreshChifa(ChifaContext chifaContext, LigneSortieChifaSet ligneSortie)
    {
        ligneSortie.CodeCNAS = CodeCnasPourChifa(ligneSortie.CodeCNAS);

        // Posologie avant refonte : on ne repousse vers Chifa que
        // les lignes dont la posologie a réellement bougé.
        var posologieAvant = LignesDuTraitement(ligneSortie)
            .ToDictionary(l => l, Posologie, ReferenceEqualityComparer.Instance);

        // La posologie suit le traitement : si une ligne du même traitement
        // (CNAS + PU) a déjà une posologie, on la reprend plutôt que le défaut.
        bool ligneOrdonnancePoussee = false;
        bool posologieAPousser = false;
        // A line without a posology takes the one from another line of the same treatment, rather
        // than a default or the dialog.
        if (!ADejaPosologie(ligneSortie))
        {
            var ligneDejaPosee = ProjectedEntities.OfType<LigneSortieChifaSet>()
                .FirstOrDefault(l => IsSameTraitementChifa(ligneSortie, l) && ADejaPosologie(l));
            if (ligneDejaPosee != null)
            {
                ligneSortie.Duree = ligneDejaPosee.Duree;
                ligneSortie.NbrUnite = ligneDejaPosee.NbrUnite;
                ligneSortie.Forme = ligneDejaPosee.Forme;
                ligneSortie.NbrFrequencePrise = ligneDejaPosee.NbrFrequencePrise;
                ligneSortie.FrequencePrise = ligneDejaPosee.FrequencePrise;
                posologieAPousser = true;
            }
        }

        RecalculerDureeAdapteeTraitement(ligneSortie);

        // Looks for the grid entry with the line's code and price.
        string? stringlotChifa = ChifaCRUD.GetListMedicamentTemp(_chifaContext)
                                 .FirstOrDefault(l => l.Split(';')[0] == ligneSortie.CodeCNAS && decimal.TryParse(l.Split(';')[1], out var price) && price == ligneSortie.PrixVente);

        if (stringlotChifa != null && stringlotChifa != string.Empty)
        {
            var prixGrille = decimal.Parse(stringlotChifa.Split(';')[1]);
            // Sums are taken over the reimbursed lines with the grid price. Example: lines of 2
            // and 1 give Qte 3.
            var lignesProduit = ProjectedEntities.OfType<LigneSortieChifaSet>()
                .Where(l => l.IsRembourse && l.CodeCNAS == ligneSortie.CodeCNAS && l.PrixVente == prixGrille)
                .ToList();
            var lotChifa = (await _chifaMedicamentRepository.GetLotsChifaFromLigneSortiesAsync(lignesProduit)).FirstOrDefault();
            if (lotChifa != null)
            {
                lotChifa.Qte = (int)lignesProduit.Sum(l => l.Qte);
                lotChifa.QteRemboursee = (int)lignesProduit.Sum(l => l.QteRemboursee);
                lotChifa.Prix = prixGrille;
            }

            // While some quantity is still reimbursed, the lot is kept and updated; otherwise it
            // is deleted.
            if (lotChifa != null && lotChifa.QteRemboursee > 0)
            {
                AppliquerDonneesTarifaires(ligneSortie, lotChifa);
                if (!ADejaPosologie(ligneSortie))
                {
                    // Can open the posology dialog, which is why this runs on the channel and not
                    // on the UI thread.
                    var result = await ResoudrePosologieAsync(ligneSortie, lotChifa.NomMedicament);
                    AppliquerPosologie(ligneSortie, lotChifa, result);
                    AlignerDureeAdaptee(ligneSortie, lotChifa);
                    posologieAPousser = true;
                }

                // Field 2 of the entry is the reimbursed quantity Chifa shows. Example: "X;250;2"
                // with a new total of 3 triggers an update; an equal total and an unchanged
                // posology do not.
                if (posologieAPousser || lotChifa.QteRemboursee.ToString() != stringlotChifa.Split(';')[2])
                {
                    await ChifaCRUD.UpdateLotChifa(_chifaContext, lotChifa);
                    ligneSortie.IsRembourse = HasLotChifaBeenRembourse(lotChifa, ligneSortie.IsRembourse);
                    ligneOrdonnancePoussee = true;
                }
            }
            else
            {
                // With no lot found, a bare lot carrying only the code and the grid price is used
                // as the deletion key.
                await ChifaCRUD.DeleteLotChifa(chifaContext, lotChifa ?? new LotChifa { CodeCnas = ligneSortie.CodeCNAS, Prix = prixGrille });
                ligneOrdonnancePoussee = true;
            }

        }
        else
        {
            // Not yet in the Chifa grid: the lot is built from the reimbursed lines with this code
            // and price, then added.
            var lignesProduit = ProjectedEntities.OfType<LigneSortieChifaSet>()
                .Where(l => l.CodeCNAS == ligneSortie.CodeCNAS && l.IsRembourse && l.PrixVente == ligneSortie.PrixVente)
                .ToList();
            var lotChifa = (await _chifaMedicamentRepository.GetLotsChifaFromLigneSortiesAsync(lignesProduit)).FirstOrDefault();
            if (lotChifa != null)
            {
                lotChifa.Qte = (int)lignesProduit.Sum(l => l.Qte);
                lotChifa.QteRemboursee = (int)lignesProduit.Sum(l => l.QteRemboursee);
            }

            if (lotChifa != null)
            {
                var result = await ResoudrePosologieAsync(ligneSortie, lotChifa.NomMedicament);
                AppliquerPosologie(ligneSortie, lotChifa, result);
                AlignerDureeAdaptee(ligneSortie, lotChifa);

                AppliquerDonneesTarifaires(ligneSortie, lotChifa);
                // When Chifa kept a homonym code, every line of the lot is tariffed again under
                // that code.
                if (await AjouterLotChifaAsync(lotChifa, lignesProduit))
                {
                    foreach (var ligneCnas in lignesProduit)
                    {
                        AppliquerDonneesTarifaires(ligneCnas, lotChifa);
                    }
                }

                ligneSortie.IsRembourse = HasLotChifaBeenRembourse(lotChifa, ligneSortie.IsRembourse);
                ligneOrdonnancePoussee = true;
            }
        }

        // Lignes du même traitement dont la posologie a bougé — sauf celles
        // que la poussée d'ordonnance vient de couvrir
        var aPousser = LignesDuTraitement(ligneSortie)
            .Where(l => !ligneOrdonnancePoussee || !MemeLigneOrdonnance(l, ligneSortie))
            .Where(l => !posologieAvant.TryGetValue(l, out var avant) || avant != Posologie(l))
            .ToList();

        if (aPousser.Count > 0)
        {
            await PousserPosologieVersChifaAsync(aPousser);
        }

        RaiseOnTotalsUpdateRequested(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// En mode durée adaptée, la durée de toutes les lignes du traitement suit
    /// la posologie de ce traitement.
    /// </summary>
    private void RecalculerDureeAdapteeTraitement(LigneSortieChifaSet ligne)
    {
        if (!IsAdapteDuree)
        {
            return;
        }

        // The first line of the treatment with units and frequency is the reference for the
        // adapted duration.
        var mesures = LignesDuTraitement(ligne).FirstOrDefault(l => l.NbrUnite > 0 && l.NbrFrequencePrise > 0);
        if (mesures != null)
        {
            RecalculerDureeAdapteeGroupeSousGarde(mesures);
        }
    }

    /// <summary>
    /// Le lot Chifa suit la durée de la ligne en mode durée adaptée.
    /// </summary>
    private void AlignerDureeAdaptee(LigneSortieChifaSet ligne, LotChifa lotChifa)
    {
        if (!IsAdapteDuree)
        {
            return;
        }

        RecalculerDureeAdapteeTraitement(ligne);
        // The lot takes the duration that was just recalculated on the line.
        lotChifa.Duree = ligne.Duree;
    }

    private bool HasLotChifaBeenRembourse(LotChifa lotChifa, bool valeurActuelle)
    {
        try
        {
            return ChifaContext.HasLotChifaBeenRembourse(lotChifa);
        }
        catch
        {
            // When the reimbursement state cannot be read, the previous value is kept.
            return valeurActuelle;
        }
    }

    /// <summary>
    /// Même que la méthode héritée, moins la saisie numérique
    /// pour les lots Chifa (Qte = 1).
    /// </summary>
    public override void AddLigneSortie(LigneStockDto ligneStockDto)
    {
        // NouveauCommand runs first, as in the parent, before the new line becomes Entity.
        NouveauCommand.Execute();
        var ligneEntree = new LigneSortieChifaSet
        {
            LigneEntreesId = ligneStockDto.Id,
            Expiration = ligneStockDto.Expiration,
            Lot = ligneStockDto.Lot,
            PrixVente = ligneStockDto.PrixVente,
            Produit = ligneStockDto.NomCommercial,
            CodeBarre = ligneStockDto.CodeBarre,
            CodeDCI = ligneStockDto.CodeDCI,
            DciId = ligneStockDto.DciId,
            ProduitId = ligneStockDto.ProduitId,
        };

        Entity = ligneEntree;

        Entity.LigneEntreesId = ligneStockDto.Id;
        Entity.Expiration = ligneStockDto.Expiration;
        Entity.Lot = ligneStockDto.Lot;
        // Chifa lots start at one box, with no quantity prompt.
        Entity.Qte = 1;
        Entity.PrixVente = ligneStockDto.PrixVente;
        Entity.Produit = ligneStockDto.NomCommercial;
        Entity.CodeCNAS = CodeCnasPourChifa(ligneStockDto.CodeCNAS);
        Entity.CodeBarre = ligneStockDto.CodeBarre;
        Entity.CodeDCI = ligneStockDto.CodeDCI;
        Entity.DciId = ligneStockDto.DciId;
        Entity.NbrUnitesParConditionnement = ligneStockDto.NbrUnitesParConditionnement;
        Entity.PrixAchat = ligneStockDto.PrixAchat;
        Entity.SaisieManuelle = ligneStockDto.SaisieManuelle;
        // A line is reimbursed exactly when its stock lot has a CNAS code.
        Entity.IsRembourse = !string.IsNullOrEmpty(ligneStockDto.CodeCNAS);

        if (SortieSet != null && SortieSet.Id > 0 && SaveIfSortieIdIsDefined)
        {
            Entity.SortieId = SortieSet.Id;
            ValiderCommand.Execute();
        }
        else
        {
            // Adding raises CollectionChanged, which queues the Chifa refresh for the line.
            ProjectedEntities.Add(Entity);
        }

        Entity.Qte = 1;
        Entity.Taux = _chifaContext.TauxBenef;
    }

    /// <summary>
    /// Remplace la ligne sélectionnée par un autre lot : la ligne actuelle est
    /// retirée (rétablit le stock et la grille Chifa), le canal est attendu,
    /// puis le nouveau lot est ajouté en reprenant la posologie de la ligne
    /// retirée.
    /// </summary>
    public async Task RemplacerLotAsync(LigneSortieChifaSet ligneActuelle, LigneStockDto nouveauLot, decimal qte)
    {
        // A missing line, a missing lot or a quantity of 0 or less does nothing.
        if (ligneActuelle == null || nouveauLot == null || qte <= 0)
        {
            return;
        }

        // Lot substitué sous un autre code CNAS : le code prescrit d'origine
        // est conservé comme numéro d'enregistrement prescrit
        var bascule = !string.IsNullOrEmpty(ligneActuelle.CodeCNAS)
                      && !string.IsNullOrEmpty(nouveauLot.CodeCNAS)
                      && ligneActuelle.CodeCNAS != nouveauLot.CodeCNAS;
        // Example: the line was for code A and the new lot is B, so NumEnrPrescrit becomes A
        // unless it already held a prescribed number, which is then kept across further swaps.
        var numEnrPrescrit = bascule
            ? (string.IsNullOrEmpty(ligneActuelle.NumEnrPrescrit)
                ? ligneActuelle.CodeCNAS
                : ligneActuelle.NumEnrPrescrit)
            : ligneActuelle.NumEnrPrescrit;

        // The posology is captured before removal, so the new line can carry it over.
        var duree = ligneActuelle.Duree;
        var nbrUnite = ligneActuelle.NbrUnite;
        var forme = ligneActuelle.Forme;
        var nbrFrequencePrise = ligneActuelle.NbrFrequencePrise;
        var frequencePrise = ligneActuelle.FrequencePrise;

        ProjectedEntities.Remove(ligneActuelle);
        // Waits until the removal's Chifa reaction has run, so the old lot is reduced or deleted
        // before the new line is added.
        await AttendreCanalChifaAsync();

        NouveauCommand.Execute();
        var ligneEntree = new LigneSortieChifaSet
        {
            LigneEntreesId = nouveauLot.Id,
            Expiration = nouveauLot.Expiration,
            Lot = nouveauLot.Lot,
            PrixVente = nouveauLot.PrixVente,
            Produit = nouveauLot.NomCommercial,
            CodeBarre = nouveauLot.CodeBarre,
            CodeDCI = nouveauLot.CodeDCI,
            DciId = nouveauLot.DciId,
            ProduitId = nouveauLot.ProduitId,
            NbrUnitesParConditionnement = nouveauLot.NbrUnitesParConditionnement,
            Duree = duree,
            NbrUnite = nbrUnite,
            Forme = forme,
            NbrFrequencePrise = nbrFrequencePrise,
            FrequencePrise = frequencePrise,
        };

        Entity = ligneEntree;
        Entity.CodeCNAS = CodeCnasPourChifa(nouveauLot.CodeCNAS);
        Entity.PrixAchat = nouveauLot.PrixAchat;
        Entity.SaisieManuelle = nouveauLot.SaisieManuelle;
        Entity.IsRembourse = !string.IsNullOrEmpty(nouveauLot.CodeCNAS);
        Entity.NumEnrPrescrit = numEnrPrescrit;
        // Unlike AddLigneSortie, the requested quantity is used instead of 1.
        Entity.Qte = qte;

        // The carried-over posology lets RefreshChifa reuse it instead of asking again, once it is
        // complete.
        ProjectedEntities.Add(Entity);
        Entity.Taux = _chifaContext.TauxBenef;
    }

    /// <summary>
    /// A job for the channel, together with the completion source that tells the caller it has
    /// finished.
    /// </summary>
    private sealed record TravailCanal(Func<Task> Travail, TaskCompletionSource<bool> Fin);
}
