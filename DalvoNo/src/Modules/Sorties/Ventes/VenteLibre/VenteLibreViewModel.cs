/*
 * Runs a point-of-sale screen for one sale at a time: product lines come from the base sortie view
 * model, and this class adds service lines, preparations, payment handling and psychotropic photo
 * capture. Cash and card validation both wrap the base validate command: they check the credit
 * threshold, ask for change, require the gate, ask for the card amount and capture documents, then
 * run the base save. Around that save, BeforeValiderNouveauHandler writes session, derived
 * payment, services and preparations onto Entity, and AfterValiderNouveauHandler marks
 * preparations cashed, opens the drawer, links a shop reservation and starts the next sale.
 * Per-sale state (_pendingMontantTpe, _commandeBoutiqueEnCours, pending photos, ServiceLines,
 * PreparationLines) is reset both after a save and by DoClearVente. The screen also keeps the
 * current session's sales list, its total and the total of checked sales.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore.Storage;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.ForeignKeys;
using Unity;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.DataAccess;
using DalvoNo.Infrastructure;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Clients.Credit;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Sorties.Ventes.CommandesEnLigne;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;
using DialogServiceExtensions = DalvoNo.Modules.Core.MessageBoxViews.DialogServiceExtensions;

namespace DalvoNo.Modules.Sorties.Ventes.VenteLibre;

public class VenteLibreViewModel : SortieEntityViewModel<SortieVenteLibreSet, LigneSortieLibreSet>
{
    /// <summary>
    /// Navigation key for prefilled product lines; OnNavigatedTo adds them to the basket of a fresh
    /// sale.
    /// </summary>
    public const string LignesBoutiqueParam = "LignesBoutique";
    /// <summary>
    /// Navigation key for a Guid reservation id, read only when LignesBoutiqueParam brought at
    /// least one line.
    /// </summary>
    public const string CommandeBoutiqueIdParam = "CommandeBoutiqueId";

    private readonly Repository<ServicePharmacieSet> _serviceRepository;
    private readonly Repository<LigneServiceVenteLibreSet> _ligneServiceRepository;
    private readonly Repository<LignePreparationVenteSet> _lignePreparationRepository;
    private readonly Repository<Preparation> _preparationRepository;
    private readonly Repository<OuvertureTiroirCaisseSet> _ouvertureTiroirRepository;
    private readonly OrdonnancierService _ordonnancierService;
    private readonly IDialogService _dialogService;
    private readonly ICriticalActionGate _gate;
    // Réservations boutique en cours de livraison (null hors livraison) : seront encaissées via cette vente.
    private readonly CommandeBoutiqueEnLigneRepository _commandeBoutiqueRepository;
    /// <summary>
    /// Set in OnNavigatedTo and read once by AfterValiderNouveauHandler; DoClearVente also nulls
    /// it, so an abandoned basket never marks the reservation.
    /// </summary>
    private Guid? _commandeBoutiqueEnCours;
    /// <summary>
    /// Backing field of this view model's own Versement property, which is separate from
    /// Entity.Versement used when the payment is derived.
    /// </summary>
    private decimal versement;
    /// <summary>
    /// Card amount confirmed in the TPE prompt, held until BeforeValiderNouveauHandler passes it to
    /// DeriverEncaissement; the cash path sets it to zero, and both a save and a clear reset it.
    /// </summary>
    private decimal _pendingMontantTpe;

    /// <summary>
    /// Photos captured before validation; after the save they are tagged by type, passed to the
    /// ordonnancier service and cleared.
    /// </summary>
    public ObservableCollection<byte[]> PendingPhotosOrdonnance { get; } = new();
    public ObservableCollection<byte[]> PendingPhotosCNI { get; } = new();

    public bool HasPendingPhotos => PendingPhotosOrdonnance.Count > 0 || PendingPhotosCNI.Count > 0;

    private bool _hasPsychotropeLignes;

    public bool HasPsychotropeLignes
    {
        get => _hasPsychotropeLignes;
        private set => SetProperty(ref _hasPsychotropeLignes, value);
    }

    /// <summary>
    /// True exactly when ValiderAvecEncaissementAsync will open the capture dialog instead of
    /// saving directly.
    /// </summary>
    public bool PhotosObligatoires => HasPsychotropeLignes && !HasPendingPhotos;

    private int _missingDocumentsCount;

    public int MissingDocumentsCount
    {
        get => _missingDocumentsCount;
        private set
        {
            // SetProperty returns true only on a real change, so HasMissingDocuments is notified
            // only then.
            if (SetProperty(ref _missingDocumentsCount, value))
                RaisePropertyChanged(nameof(HasMissingDocuments));
        }
    }

    public bool HasMissingDocuments => MissingDocumentsCount > 0;

    public AppCommand NavigateToOrdonnancierCommand { get; }
    public AppCommand AjouterCommandeClientCommand { get; }
    public AppCommand CreerInstanceCommand { get; }

    public VenteLibreViewModel(
        Repository<SortieVenteLibreSet> repository,
        LigneSortieViewModel<LigneSortieLibreSet> ligneSortieViewModel,
        Repository<LigneSortieLibreSet> ligneSortieRepository,
        IForeignKeyCacheService foreignKeyCacheService,
        OperationsCaisseViewModel operationCaisseEntityViewModel,
        Repository<ServicePharmacieSet> serviceRepository,
        Repository<LigneServiceVenteLibreSet> ligneServiceRepository,
        Repository<LignePreparationVenteSet> lignePreparationRepository,
        Repository<Preparation> preparationRepository,
        Repository<OuvertureTiroirCaisseSet> ouvertureTiroirRepository,
        OrdonnancierService ordonnancierService,
        IDialogService dialogService,
        ICriticalActionGate criticalActionGate,
        TicketCaisseService ticketCaisseService,
        CommandeBoutiqueEnLigneRepository commandeBoutiqueRepository)
        // The sale stays after its save: AfterValiderNouveauHandler reads it, then starts the next one.
        : base(repository, ligneSortieRepository, ligneSortieViewModel, foreignKeyCacheService, keepEntityForModification: true)
    {
        _serviceRepository = serviceRepository;
        _ligneServiceRepository = ligneServiceRepository;
        _lignePreparationRepository = lignePreparationRepository;
        _preparationRepository = preparationRepository;
        _ouvertureTiroirRepository = ouvertureTiroirRepository;
        _ordonnancierService = ordonnancierService;
        _dialogService = dialogService;
        _gate = criticalActionGate;
        _commandeBoutiqueRepository = commandeBoutiqueRepository;
        Includs = new[] { "EmployeSet" };

        // PhotosObligatoires and HasUnsavedModifications both depend on the photo lists, so every
        // add or clear must refresh them and the command states.
        PendingPhotosOrdonnance.CollectionChanged += (_, _) =>
        {
            RaisePropertyChanged(nameof(HasPendingPhotos));
            RaisePropertyChanged(nameof(PhotosObligatoires));
            RaiseCanClearVenteChanged();
        };
        PendingPhotosCNI.CollectionChanged += (_, _) =>
        {
            RaisePropertyChanged(nameof(HasPendingPhotos));
            RaisePropertyChanged(nameof(PhotosObligatoires));
            RaiseCanClearVenteChanged();
        };

        // The base command is kept before ValiderCommand is replaced: both wrappers finish by
        // calling baseValider.Execute so the base save still runs, and its CanExecute still gates
        // them.
        var baseValider = ValiderCommand;
        ValiderCommand = new AppCommand(
            executeMethod: async () => await ValiderAvecEncaissementAsync(baseValider, false),
            canExecuteMethod: () => baseValider.CanExecute() && HasAnyLignes
        ) { ToolTip = "Valide et encaisse la vente en espèces (déclenche la capture psychotrope si nécessaire)" };

        // Card payment also needs a strictly positive TotalNet, while cash accepts any non-zero
        // total; a return-only basket at -150 can be validated in cash but not by card.
        TpeCommand = new AppCommand(
            executeMethod: async () => await ValiderAvecEncaissementAsync(baseValider, true),
            canExecuteMethod: () => baseValider.CanExecute() && HasAnyLignes && (Entity?.TotalNet ?? 0m) > 0m
        ) { Caption = "TPE [F6]", ToolTip = "Valide la vente avec un encaissement par TPE (carte) — total modifiable pour un paiement mixte" };

        // Both wrappers' predicates include baseValider.CanExecute, so its change notification is
        // relayed to them.
        baseValider.CanExecuteChanged += (_, _) =>
        {
            ValiderCommand.RaiseCanExecuteChanged();
            TpeCommand.RaiseCanExecuteChanged();
        };
        ((INotifyCollectionChanged)LigneSortieViewModel.ProjectedEntities).CollectionChanged += (_, _) =>
        {
            // Each basket change re-evaluates the psychotropic flag and every command whose state
            // depends on line counts.
            RefreshHasPsychotropeLignes();
            RaiseCanClearVenteChanged();
        };

        NavigateToOrdonnancierCommand = new AppCommand(
            async () => await OrdonnancierViewModel.AppCommandAction())
        {
            Caption = "Ordonnancier",
            ToolTip = "Ouvre l'écran de l'ordonnancier des psychotropes"
        };

        AjouterCommandeClientCommand = new AppCommand(OpenCommandeClientDialog)
        {
            Caption = "Commande client",
            ToolTip = "Ouvre la saisie d'une commande client pour la vente en cours"
        };

        // Enabled on product lines alone; CreerInstanceAction itself refuses returns, bulk lines,
        // services and preparations.
        CreerInstanceCommand = new AppCommand(
            executeMethod: CreerInstanceAction,
            canExecuteMethod: () => LigneSortieViewModel.ProjectedEntities.Count > 0)
        {
            Caption = "Instance",
            ToolTip = "Transfère les produits de la vente en cours vers une nouvelle instance CHIFA (rien n'est encaissé, la vente est vidée)"
        };

        OuvrirTiroirCaisseCommand = new AppCommand(
            async () => await OuvrirTiroirCaisseAction())
        {
            Caption = "Ouvrir tiroir caisse",
            ToolTip = "Ouvre le tiroir-caisse et enregistre l'ouverture hors vente",
            Resource = "JournalVentes",
            Action = "OuvrirTiroir"
        };
        // Started without awaiting; the count appears when the query completes.
        LoadMissingDocumentsCountAsync();

        // The before handler completes Entity just before the base save of a new sale, and the
        // after handler resets the screen for the next one.
        BeforeValiderNouveau += BeforeValiderNouveauHandler;
        AfterValiderNouveau += AfterValiderNouveauHandler;
        // Saving an edit to an existing sale reruns psychotropic detection with no new photos.
        AfterValiderUpdate += async (_, _) =>
        {
            var ventePsycho = Entity;
            await _ordonnancierService.DetectAndUpdateAsync(ventePsycho, null);
            LoadMissingDocumentsCountAsync();
        };

        LigneSortieViewModel.HasRetour = true;
        LigneSortieViewModel.RemoveAllCommand.WithConfirmation = true;
        LigneSortieViewModel.RemoveAllCommand.ConfirmationMsg = "Voulez-vous supprimer tous les lots ?";
        LigneSortieViewModel.RemoveLigneSortieCommand.WithConfirmation = true;
        LigneSortieViewModel.RemoveLigneSortieCommand.ConfirmationMsg = "Voulez-vous supprimer ce lot ?";

        // Client choices come from the foreign-key cache, labelled "Nom Prenom" and ordered by
        // Nom; Clients triggers the load, and the IsLoaded notification re-raises Clients so
        // bindings pick up the filled collection.
        fkLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<ClientSet>(
                _foreignKeyCacheService,
                p => p.Nom + " " + p.Prenom + "",
                shape: iQueriable => iQueriable.OrderBy(p => p.Nom));

        fkLoader.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(fkLoader.IsLoaded))
            {
                RaisePropertyChanged(nameof(Clients));
            }
        };

        // The sales history shows only the current cash session; the first refresh is pushed onto
        // a worker thread.
        RefreshPredicate = vente => vente.SessionSetId == PrincipalViewModel.SessionCaisse.Id;
        Task.Run(RefreshCommand.Execute);
        GetLigneSortiesCommand = new DelegateCommand<SortieVenteLibreSet>(async s => await GetLigneSortiesBySortieActionAsync(s));

        // Réimpression du ticket d'une vente
        ImprimerTicketCommand = new AppCommand<SortieVenteLibreSet>(async v =>
        {
            // For a null sale the comparison yields null, which counts as false, so nothing prints
            // for a missing or unsaved sale.
            if (v?.Id > 0)
                await ticketCaisseService.ImprimerVenteLibreAsync(v.Id);
        })
        {
            Caption = "Ticket",
            ToolTip = "Imprime le ticket de caisse de cette vente (rouleau 80 mm)"
        };

        // Each reload of the history list rewires the per-sale handlers behind the checked-sales
        // total.
        ProjectedEntities.CollectionChanged += OnProjectedVentesChanged;

        UncheckAllVentesCommand = new DelegateCommand(UncheckAllVentesAction);

        // ObservesProperty re-evaluates CanAddService whenever SelectedService changes.
        AddServiceCommand = new DelegateCommand(AddServiceAction, CanAddService)
            .ObservesProperty(() => SelectedService);
        RemoveServiceCommand = new DelegateCommand<LigneServiceVenteLibreSet>(RemoveServiceAction);
        RemovePreparationCommand = new DelegateCommand<Preparation>(RemovePreparationAction);
        AddPendingPreparationCommand = new DelegateCommand<Preparation>(AddPendingPreparationAction);
        ClearVenteCommand = new DelegateCommand(ClearVenteAction);

        // Adding or removing lines recomputes totals, but changing a line's Quantite in place
        // raises no CollectionChanged, which is why AddServiceAction refreshes explicitly.
        ServiceLines.CollectionChanged += (_, _) => RefreshServiceLinesTotal();
        PreparationLines.CollectionChanged += (_, _) => RefreshPreparationLinesTotal();

        // A scanned preparation barcode moves that preparation from the pending list into the
        // sale.
        LigneSortieViewModel.MultiLevelSearchViewModel.PreparationBarcodeScanned += OnPreparationBarcodeScanned;
        LoadPendingPreparationsAsync();

        // The cash-operations panel is limited to this session's cash operations and starts in
        // new-entry mode.
        OperationCaisseEntityViewModel = operationCaisseEntityViewModel;
        OperationCaisseEntityViewModel.RefreshPredicate = OperationCaisseCash.PourSession(PrincipalViewModel.SessionCaisse.Id);
        OperationCaisseEntityViewModel.NouveauCommand.Execute();

        LoadServicesAsync();
    }

    private bool CanAddService() => SelectedService != null;

    private void AddServiceAction()
    {
        if (SelectedService == null) return;
        // Quantity 0 or negative becomes 1; choosing a service already on the sale adds to its
        // line instead of duplicating it, e.g. 2 already there plus 3 gives 5.
        int qty = ServiceQuantite < 1 ? 1 : ServiceQuantite;
        var existing = ServiceLines.FirstOrDefault(l => l.ServicePharmacieSetId == SelectedService.Id);
        if (existing != null)
        {
            existing.Quantite += qty;
        }
        else
        {
            ServiceLines.Add(new LigneServiceVenteLibreSet
            {
                ServicePharmacieSetId = SelectedService.Id,
                Nom = SelectedService.Nom,
                PrixUnitaire = SelectedService.Prix,
                Quantite = qty
            });
        }
        // Needed for the in-place Quantite change above, which no collection event reports.
        RefreshServiceLinesTotal();
        // Pushes the new services total into Entity.TotalNet.
        TotalsUpdateRequestedHandler(this, EventArgs.Empty);
        ServiceQuantite = 1;
    }

    private void RemoveServiceAction(LigneServiceVenteLibreSet ligne)
    {
        if (ligne == null) return;
        ServiceLines.Remove(ligne);
        RefreshServiceLinesTotal();
        TotalsUpdateRequestedHandler(this, EventArgs.Empty);
    }

    private void RefreshServiceLinesTotal()
    {
        ServiceLinesTotal = ServiceLines.Sum(l => l.Total);
        RaiseCanClearVenteChanged();
    }

    private async System.Threading.Tasks.Task LoadServicesAsync()
    {
        // Always-true predicate loads every service; a null result becomes an empty list so
        // bindings never see null.
        var services = await _serviceRepository.GetAllAsync(_ => true);
        ServicesDisponibles = services ?? new List<ServicePharmacieSet>();
    }

    private void OnPreparationBarcodeScanned(object sender, Preparation prep)
    {
        // A second scan of the same preparation is ignored.
        if (PreparationLines.Any(p => p.Id == prep.Id))
            return;
        PreparationLines.Add(prep);
        // Matched by Id, so a different instance with the same Id is still removed; when none
        // matches, Remove gets null and returns false.
        PendingPreparations.Remove(PendingPreparations.FirstOrDefault(p => p.Id == prep.Id));
    }

    private void AddPendingPreparationAction(Preparation prep)
    {
        if (prep == null || PreparationLines.Any(p => p.Id == prep.Id))
            return;
        PreparationLines.Add(prep);
        // Here the preparation comes from the pending list itself, so it is removed by reference.
        PendingPreparations.Remove(prep);
    }

    private void RemovePreparationAction(Preparation prep)
    {
        if (prep == null) return;
        PreparationLines.Remove(prep);
        // Returns the preparation to the pending list unless an entry with the same Id is already
        // there.
        if (!PendingPreparations.Any(p => p.Id == prep.Id))
            PendingPreparations.Add(prep);
    }

    private async System.Threading.Tasks.Task LoadPendingPreparationsAsync()
    {
        // Loads every preparation not yet cashed, with its client, services, lots, entries and
        // products, as the offer list for this sale.
        var preps = await _preparationRepository.GetOffsetPaginatedResultsAsync(
            p => !p.EstEncaissee, "", 0, 1,
            includs: new[]
            {
                nameof(Preparation.ClientSet),
                nameof(Preparation.LigneServices),
                nameof(Preparation.LigneSortieSets),
                $"{nameof(Preparation.LigneSortieSets)}.{nameof(LigneSortieSet.LigneEntreesSet)}",
                $"{nameof(Preparation.LigneSortieSets)}.{nameof(LigneSortieSet.LigneEntreesSet)}.{nameof(LigneEntreeSet.Produit)}"
            });

        // Rebuilt from scratch, skipping preparations already on the current sale, so one
        // preparation never shows in both lists.
        PendingPreparations.Clear();
        foreach (var p in preps ?? new List<Preparation>())
        {
            if (!PreparationLines.Any(pl => pl.Id == p.Id))
                PendingPreparations.Add(p);
        }
    }

    private void RefreshPreparationLinesTotal()
    {
        // Unlike the services total, this refresh itself pushes the new total into
        // Entity.TotalNet.
        PreparationLinesTotal = PreparationLines.Sum(p => p.TotalNet);
        TotalsUpdateRequestedHandler(this, EventArgs.Empty);
        RaiseCanClearVenteChanged();
    }

    /// <summary>
    /// A chosen client, a non-zero payment or discount, any line, service, preparation or pending
    /// photo counts as work to lose; this drives CanClearVente and whether clearing asks first.
    /// </summary>
    private bool HasUnsavedModifications() =>
        (Entity?.ClientSetId != null) ||
        ((Entity?.Versement ?? 0m) != 0m) ||
        ((Entity?.TotalRemise ?? 0m) != 0m) ||
        LigneSortieViewModel.ProjectedEntities.Count > 0 ||
        ServiceLines.Count > 0 ||
        PreparationLines.Count > 0 ||
        HasPendingPhotos;

    private void ClearVenteAction()
    {
        // Nothing would be lost, so clearing needs no confirmation.
        if (!HasUnsavedModifications())
        {
            DoClearVente();
            return;
        }

        _dialogService.ShowConfirmation(
            "Voulez-vous annuler la vente en cours ? Les modifications seront perdues.",
            "Annuler la vente",
            result =>
            {
                if (result.Result == ButtonResult.OK)
                    DoClearVente();
            });
    }

    private void DoClearVente()
    {
        // Iterates a copy because the loop removes from PreparationLines; each preparation goes
        // back to the pending list.
        foreach (var prep in PreparationLines.ToList())
        {
            PreparationLines.Remove(prep);
            if (!PendingPreparations.Any(p => p.Id == prep.Id))
                PendingPreparations.Add(prep);
        }
        PreparationLinesTotal = 0m;

        ServiceLines.Clear();
        ServiceLinesTotal = 0m;
        SelectedService = null;
        ServiceQuantite = 1;

        Versement = 0m;
        _pendingMontantTpe = 0m;
        _commandeBoutiqueEnCours = null;
        PendingPhotosOrdonnance.Clear();
        PendingPhotosCNI.Clear();

        // Same order as after a save: the new Entity comes first and the basket is emptied
        // afterwards.
        NouveauAction();
        LigneSortieViewModel.ProjectedEntities.Clear();
        RaiseCanClearVenteChanged();
    }

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
        base.OnNavigatedTo(navigationContext);
        // With an "Id" parameter an existing sale is being opened, so no new sale is started.
        if (navigationContext == null || navigationContext.Parameters.ContainsKey("Id"))
            return;

        NouveauCommand.Execute();

        // Prefilled lines are added only when the list is non-empty, and the reservation id is
        // taken only in that case.
        if (navigationContext.Parameters.TryGetValue(LignesBoutiqueParam, out List<LigneSortieLibreSet> lignes)
            && lignes?.Count > 0)
        {
            foreach (var l in lignes)
                LigneSortieViewModel.ProjectedEntities.Add(l);
            // Réservation en cours → l'encaissement sera reversé dessus (plus de double compte en caisse)
            if (navigationContext.Parameters.TryGetValue(CommandeBoutiqueIdParam, out Guid commandeId))
                _commandeBoutiqueEnCours = commandeId;
        }
    }

    /// <summary>
    /// Only a zero total blocks payment; negative totals from returns pass, e.g. lines with total
    /// -150 give true and total 0 gives false.
    /// </summary>
    public static bool PeutEncaisser(bool hasAnyLignes, decimal totalNet) =>
        hasAnyLignes && totalNet != 0m;

    /// <summary>
    /// Anonyme = pas de Client.Id saisi (pas de status d'endettement).
    /// - Anonyme + cash (TPE==0) : encaisser le TotalNet exact, ignorer la monnaie saisie
    ///   (la caissière ne devrait pas pouvoir modifier le Versement).
    /// - Anonyme + TPE : encaisser le TotalNet exact, 100% en TPE — sauf si la caissière a
    ///   saisi un montant TPE plus petit (paiement mixte partiel).
    /// - Client endetté : encaisser ce qui est saisi au Versement, en respectant aussi le montant TPE saisi.
    /// </summary>
    public static (decimal Versement, decimal MontantTPE) DeriverEncaissement(
        bool estAnonyme, decimal totalNet, decimal versementSaisi, decimal montantTpeDemande)
    {
        // Worked cases: anonymous, total 1200, typed 2000, card 0 gives (1200, 0); same with card
        // 1500 gives (1200, 1200); client with typed 300 and card 500 gives (300, 300); anonymous
        // with total 0 keeps the typed amount.
        decimal versement = estAnonyme && totalNet != 0m ? totalNet : versementSaisi;
        // The card share is clamped between 0 and the payment, so a negative request becomes 0;
        // for a negative total -200 the card share is 0.
        decimal montantTpe = Math.Max(0m, Math.Min(montantTpeDemande, versement));
        return (versement, montantTpe);
    }

    private async System.Threading.Tasks.Task ValiderAvecEncaissementAsync(AppCommand baseValider, bool viaTpe)
    {
        // Guards again at execution time, because can-execute only checked for lines, not for a
        // non-zero total.
        if (!PeutEncaisser(HasAnyLignes, Entity?.TotalNet ?? 0m)) return;

        // Les droits s'exercent AU MOMENT où l'on valide : le paiement et les pièces sont saisis en amont
        if (Entity.ClientSetId != null)
        {
            // By card with no typed payment, the whole TotalNet is taken as paid for the
            // credit-threshold check; a refusal stops before anything is saved.
            decimal versementPrevu = viaTpe && Entity.Versement <= 0 ? Entity.TotalNet : Entity.Versement;
            if (!await DerogationSeuilCredit.AutoriserAsync(_dialogService, Entity.ClientSetId, Entity.Id,
                    SeuilCreditClient.ContributionAuSolde(Entity.TotalNet, versementPrevu, false)))
                return;
        }

        // Monnaie de caisse : demandée en espèces avant validation
        if (!viaTpe && ParametresCache.Current.AfficherFenetreMonnaie)
        {
            // A client sale with no payment is pure credit, so the change dialog is skipped;
            // otherwise it shows TotalNet when anonymous, else the typed payment if positive, e.g.
            // 500 of a 1200 total.
            bool creditSansVersement = Entity.ClientSetId != null && Entity.Versement <= 0m;
            decimal totalCommande = Entity.ClientSetId == null ? Entity.TotalNet
                : (Entity.Versement > 0m ? Entity.Versement : Entity.TotalNet);
            if (!creditSansVersement && !await MonnaieDialog.PromptAsync(_dialogService, totalCommande))
                return;
        }

        // Refusal or cancellation at the gate ends the validation with nothing saved.
        if (!await _gate.RequireAsync("JournalVentes", "Create")) return;

        if (viaTpe)
        {
            // The prompt is prefilled with the reference amount; null means the cashier cancelled.
            decimal? montantTpe = await PromptMontantTpeAsync(
                Entity.ClientSetId == null ? Entity.TotalNet : (Entity.Versement > 0 ? Entity.Versement : Entity.TotalNet));
            if (montantTpe is null) return;
            // Same reference formula as the prompt, so the confirmation compares the card amount
            // with the figure the prompt showed.
            var montantReference = Entity.ClientSetId == null ? Entity.TotalNet : (Entity.Versement > 0 ? Entity.Versement : Entity.TotalNet);
            if (!await PaiementTpeDialog.ConfirmerEncaissementAsync(_dialogService, montantReference, montantTpe.Value)) return;
            // Kept for BeforeValiderNouveauHandler, which runs later inside the base save.
            _pendingMontantTpe = montantTpe.Value;

            // Client sans versement saisi : le versement prend le montant de référence.
            if (Entity.ClientSetId != null && Entity.Versement <= 0)
                Entity.Versement = montantReference;
        }
        else _pendingMontantTpe = 0m;

        // Psychotropic lines without photos go through the capture dialog, which then runs the
        // base save itself.
        if (HasPsychotropeLignes && !HasPendingPhotos)
        {
            ShowPreValidationCaptureDialog(baseValider);
        }
        else
        {
            baseValider.Execute();
        }
    }

    private Task<decimal?> PromptMontantTpeAsync(decimal total) =>
        PaiementTpeDialog.PromptAsync(_dialogService, total);

    /// <summary>
    /// Called without awaiting from several places; the count updates whenever the query returns.
    /// </summary>
    private async System.Threading.Tasks.Task LoadMissingDocumentsCountAsync()
    {
        MissingDocumentsCount = await _ordonnancierService.GetMissingDocumentsCountAsync();
    }

    private void RefreshHasPsychotropeLignes()
    {
        // The flag is true when at least one product line is psychotropic.
        HasPsychotropeLignes = LigneSortieViewModel.ProjectedEntities
            .OfType<LigneSortieLibreSet>()
            .Any(l => l.EstPsychotrope);
        RaisePropertyChanged(nameof(PhotosObligatoires));
    }

    private void ShowPreValidationCaptureDialog(AppCommand baseValider)
    {
        // The capture dialog receives only the product names of the psychotropic lines.
        var psychoLignes = LigneSortieViewModel.ProjectedEntities
            .OfType<LigneSortieLibreSet>()
            .Where(l => l.EstPsychotrope)
            .Select(l => new DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services.PsychotropeLigneInfo
            {
                NomProduit = l.Produit
            }).ToList();

        _dialogService.ShowDialog(nameof(PsychotropeDocumentsDialogView),
            new DialogParameters { { "preValidation", true }, { "lignes", psychoLignes } },
            result =>
            {
                if (result.Result == ButtonResult.OK)
                {
                    var photosOrdonnance = result.Parameters.GetValue<List<byte[]>>("ordonnance");
                    var photosCni = result.Parameters.GetValue<List<byte[]>>("cni");

                    if (photosOrdonnance != null)
                        foreach (var photo in photosOrdonnance)
                            PendingPhotosOrdonnance.Add(photo);

                    if (photosCni != null)
                        foreach (var photo in photosCni)
                            PendingPhotosCNI.Add(photo);
                }

                // Runs whatever the dialog result, so cancelling the capture still saves the sale,
                // just without photos.
                baseValider.Execute();
            }, "MessageBoxView");
    }

    private void BeforeValiderNouveauHandler(object sender, EventArgs e)
    {
        // Stamps the current session, then overwrites Entity.Versement and MontantTPE with
        // DeriverEncaissement's result, so an anonymous sale always records TotalNet whatever was
        // typed.
        Entity.SessionSetId = PrincipalViewModel.SessionCaisse.Id;
        (Entity.Versement, Entity.MontantTPE) = DeriverEncaissement(Entity.ClientSetId == null, Entity.TotalNet, Entity.Versement, _pendingMontantTpe);

        // ToList gives the entity its own list, which ServiceLines.Clear after the save cannot
        // empty.
        Entity.LigneServices = ServiceLines.ToList();

        // Each preparation is recorded by Id with its TotalNet as it stood at the moment of sale.
        Entity.LignesPreparation = PreparationLines.Select(p => new LignePreparationVenteSet
        {
            PreparationId = p.Id,
            Montant = p.TotalNet
        }).ToList();
    }

    private async System.Threading.Tasks.Task GetLigneSortiesBySortieActionAsync(SortieVenteLibreSet sortieVenteSet)
    {
        // Fills a history sale's lines, services and preparations on demand.
        if (sortieVenteSet == null) return;

        // A null collection compares as null, not 0, so it is skipped; only an existing empty
        // collection is filled, and once filled it is never reloaded.
        if (sortieVenteSet.LigneSortieSets?.Count == 0)
        {
            var list = await _ligneSortieRepository.GetOffsetPaginatedIPKablesAsync(
                LigneSortieViewModel.CurrentProjector, l => l.SortieId == sortieVenteSet.Id, "", 0, 1);
            foreach (LigneSortieLibreSet l in list.OfType<LigneSortieLibreSet>())
                sortieVenteSet.LigneSortieSets.Add(l);
        }

        if (sortieVenteSet.LigneServices?.Count == 0)
        {
            var services = await _ligneServiceRepository.GetAllAsync(l => l.SortieVenteLibreSetId == sortieVenteSet.Id) ?? new List<LigneServiceVenteLibreSet>();
            foreach (var s in services)
                sortieVenteSet.LigneServices.Add(s);
        }

        if (sortieVenteSet.LignesPreparation?.Count == 0)
        {
            var preps = await _lignePreparationRepository.GetOffsetPaginatedResultsAsync(l => l.SortieVenteLibreSetId == sortieVenteSet.Id, "", 0, 1, new string[] { nameof(LignePreparationVenteSet.Preparation) }) ?? new List<LignePreparationVenteSet>();
            foreach (var p in preps)
                sortieVenteSet.LignesPreparation.Add(p);
        }
    }

    private async void AfterValiderNouveauHandler(object sender, EventArgs e)
    {
        ServiceLines.Clear();
        ServiceLinesTotal = 0m;
        SelectedService = null;
        ServiceQuantite = 1;

        // Each preparation is marked cashed one after another before the list is cleared; the
        // pending list is then reloaded without awaiting.
        foreach (var prep in PreparationLines.ToList())
            await MarquerEncaisseeAsync(_preparationRepository, prep);
        PreparationLines.Clear();
        PreparationLinesTotal = 0m;
        LoadPendingPreparationsAsync();

        // The drawer opens only when part was paid in cash, e.g. 1200 with 700 by card leaves 500
        // and opens it, while 1200 fully by card leaves 0; attached posts never open it.
        if (Entity.Versement - Entity.MontantTPE != 0 && !PosteContext.IsRattache)
            Task.Run(TiroirCaissePhysique.Ouvrir);
        _pendingMontantTpe = 0m;

        // Photos are paired with their type now, before the collections are cleared below.
        var pendingPhotos = PendingPhotosOrdonnance.Select(b => (TypePhotoOrdonnancier.Ordonnance, b))
            .Concat(PendingPhotosCNI.Select(b => (TypePhotoOrdonnancier.CNI, b))).ToList();

        // Kept because NouveauAction replaces Entity before the ordonnancier call at the end.
        var savedSortie = Entity;

        // Copies the basket lines onto the saved sale before the basket is emptied, so the
        // detection call still sees them.
        foreach (var l in LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieLibreSet>())
            savedSortie.LigneSortieSets.Add(l);

        // Réservation boutique : marque la demande encaissée APRÈS l'encaissement. Non bloquant :
        // la vente est déjà enregistrée.
        if (_commandeBoutiqueEnCours is { } commandeEnCours)
        {
            // Cleared before the call, so a failure can never be retried against the next sale.
            _commandeBoutiqueEnCours = null;
            try
            {
                await _commandeBoutiqueRepository.MarquerLivreeApresEncaissementAsync(commandeEnCours, savedSortie.Id);
            }
            catch (Exception ex)
            {
                _dialogService.ShowError(
                    $"La vente n°{savedSortie.Id} a été enregistrée, mais le lien avec la demande de " +
                    $"réservation n'a pas pu être posé ({ex.Message}). Prévenez le support : sans ce " +
                    $"lien, la demande pourrait être encaissée une seconde fois.",
                    "Erreur");
            }
        }

        PendingPhotosOrdonnance.Clear();
        PendingPhotosCNI.Clear();
        NouveauAction();
        // The new sale starts with an empty basket, emptied once the new Entity is in place so the
        // totals recomputed on the way are the new sale's, not the saved one's.
        LigneSortieViewModel.ProjectedEntities.Clear();
        RaiseCanClearVenteChanged();

        // Detection runs on the saved sale after the screen has been reset for the next one.
        await _ordonnancierService.DetectAndUpdateAsync(savedSortie, pendingPhotos);
        LoadMissingDocumentsCountAsync();
    }

    /// <summary>
    /// Marks a cashed preparation paid. Only EstEncaissee and DateEncaissee are written: the graph
    /// the pending list loaded (client, lots, products) predates the sale, whose balance and stock
    /// the database rules have moved since.
    /// </summary>
    public static async Task MarquerEncaisseeAsync(Repository<Preparation> depot, Preparation prep)
    {
        // The in-memory object is updated too, so lists still holding it show it as cashed.
        prep.EstEncaissee = true;
        prep.DateEncaissee = DateTime.Now;
        // Captured in a local so the database receives the same timestamp as the in-memory object.
        var dateEncaissee = prep.DateEncaissee;
        await depot.UpdateRangeAsync(
            s => s.SetProperty(p => p.EstEncaissee, true).SetProperty(p => p.DateEncaissee, dateEncaissee),
            p => p.Id == prep.Id);
    }

    private void CreerInstanceAction()
    {
        // Works on a snapshot, because the basket is cleared once the confirmation is accepted.
        var lignes = LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieLibreSet>().ToList();
        if (lignes.Count == 0)
            return;

        // A negative quantity marks a return line, which blocks the transfer.
        if (lignes.Any(l => l.Qte < 0))
        {
            _dialogService.ShowWarning(
                "Impossible de mettre en instance : la vente contient des retours.",
                "Avertissement");
            return;
        }

        if (lignes.Any(l => l.IsVrac))
        {
            _dialogService.ShowWarning(
                "Impossible de mettre en instance : la vente contient des lignes en vrac — une instance CHIFA porte sur des boîtes entières.",
                "Avertissement");
            return;
        }

        // Services and preparations have no equivalent on the target screen, so the transfer is
        // refused rather than dropping them.
        if (ServiceLines.Count > 0 || PreparationLines.Count > 0)
        {
            _dialogService.ShowWarning(
                "Impossible de mettre en instance : la vente contient des services ou des préparations — encaissez-les séparément avant de transférer les produits.",
                "Avertissement");
            return;
        }

        _dialogService.ShowConfirmation(
            $"Transférer {lignes.Count} produit(s) vers une nouvelle instance CHIFA ?\n" +
            "La vente en cours sera vidée — rien n'est encaissé.",
            "Mettre en instance",
            result =>
            {
                if (result.Result != ButtonResult.OK)
                    return;

                // Copies the product, lot, price and quantity fields of each line into a new line
                // for the target screen.
                var lignesChifa = lignes.Select(l => new LigneSortieChifaSet
                {
                    LigneEntreesId = l.LigneEntreesId,
                    Produit = l.Produit,
                    Lot = l.Lot,
                    Expiration = l.Expiration,
                    CodeBarre = l.CodeBarre,
                    CodeDCI = l.CodeDCI,
                    DciWarnings = l.DciWarnings,
                    EstPsychotrope = l.EstPsychotrope,
                    ProduitId = l.ProduitId,
                    Origine = l.Origine,
                    PrixAchat = l.PrixAchat,
                    Qte = l.Qte,
                    PrixVente = l.PrixVente
                }).ToList();

                var param = new NavigationParameters { { "LignesVenteLibre", lignesChifa } };
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "InstancesView", param);
                // Clears without asking again, since the transfer was already confirmed.
                DoClearVente();
            });
    }

    private void OpenCommandeClientDialog()
    {
        var param = new DialogParameters();
        // The client id is passed only when it is positive.
        if (Entity?.ClientSetId is int clientSetId && clientSetId > 0)
            param.Add("clientSetId", clientSetId);

        _dialogService.ShowDialog("CommandeClientDialogView", param, _ => { }, "MessageBoxView");
    }

    /// <summary>
    /// Ouvre le tiroir-caisse en dehors d'une vente. Un motif peut être exigé par les paramètres ;
    /// l'ouverture est portée par la ligne **dédiée** « Ouverture de tiroir-caisse » : jamais
    /// une ligne 0€ dans le cahier de vente.
    /// </summary>
    private async System.Threading.Tasks.Task OuvrirTiroirCaisseAction()
    {
        // An attached post records nothing and opens nothing.
        if (PosteContext.IsRattache)
        {
            _dialogService.ShowWarning(
                $"Ce poste n'a pas de tiroir : il encaisse sur la caisse « {PosteContext.NomCaisseEffective} ».{Environment.NewLine}" +
                "Le tiroir s'ouvre depuis le poste qui la porte.",
                "Avertissement");
            return;
        }

        // The gate is skipped only when the parameters allow opening without a PIN.
        if (!ParametresCache.Current.OuvrirTiroirCaisseSansPin && !await _gate.RequireAsync("JournalVentes", "OuvrirTiroir"))
            return;

        string motif = null;
        if (ParametresCache.Current.ExigerMotifOuvertureTiroir)
        {
            motif = await PromptMotifOuvertureTiroirAsync();
            // Null means the motive dialog was cancelled, so nothing is recorded.
            if (motif == null) return;
        }

        // The opening is recorded against the session before the drawer is triggered, and the
        // physical opening is not awaited.
        await _ouvertureTiroirRepository.AddAsync(new OuvertureTiroirCaisseSet
        {
            SessionSetId = PrincipalViewModel.SessionCaisse.Id,
            Motif = motif
        });

        Task.Run(TiroirCaissePhysique.Ouvrir);
    }

    private Task<string> PromptMotifOuvertureTiroirAsync()
    {
        // The completion source turns the callback dialog into an awaitable result; any non-OK
        // result gives null.
        var tcs = new TaskCompletionSource<string>();
        _dialogService.ShowDialog(nameof(MotifOuvertureTiroirDialogView), new DialogParameters(),
            result => tcs.SetResult(result.Result == ButtonResult.OK
                ? result.Parameters.GetValue<string>("motif")
                : null), "MessageBoxView");
        return tcs.Task;
    }

    public decimal Versement
    {
        get => versement;
        // A changed amount alters HasUnsavedModifications, so the clear and validate states are
        // refreshed.
        set { if (SetProperty(ref versement, value)) RaiseCanClearVenteChanged(); }
    }

    public ObservableCollection<ForeignKeyEntity> Clients
    {
        get
        {
            // The first read starts the client load; later reads return the same collection.
            fkLoader.EnsureLoaded();
            return fkLoader.Collection;
        }
    }

    private IList<ServicePharmacieSet> _servicesDisponibles = new List<ServicePharmacieSet>();
    public IList<ServicePharmacieSet> ServicesDisponibles
    {
        get => _servicesDisponibles;
        private set => SetProperty(ref _servicesDisponibles, value);
    }

    private ServicePharmacieSet _selectedService;
    public ServicePharmacieSet SelectedService
    {
        get => _selectedService;
        set => SetProperty(ref _selectedService, value);
    }

    private int _serviceQuantite = 1;
    public int ServiceQuantite
    {
        get => _serviceQuantite;
        set => SetProperty(ref _serviceQuantite, value);
    }

    public ObservableCollection<LigneServiceVenteLibreSet> ServiceLines { get; } = new();

    private decimal _serviceLinesTotal;
    public decimal ServiceLinesTotal
    {
        get => _serviceLinesTotal;
        private set => SetProperty(ref _serviceLinesTotal, value);
    }

    public ObservableCollection<Preparation> PreparationLines { get; } = new();

    private decimal _preparationLinesTotal;
    public decimal PreparationLinesTotal
    {
        get => _preparationLinesTotal;
        private set => SetProperty(ref _preparationLinesTotal, value);
    }

    public ICommand AddServiceCommand { get; }
    public ICommand RemoveServiceCommand { get; }
    public ICommand RemovePreparationCommand { get; }

    public ObservableCollection<Preparation> PendingPreparations { get; } = new();
    public ICommand AddPendingPreparationCommand { get; }

    public OperationsCaisseViewModel OperationCaisseEntityViewModel { get; }
    public ICommand GetLigneSortiesCommand { get; }

    public AppCommand<SortieVenteLibreSet> ImprimerTicketCommand { get; }

    public ICommand ClearVenteCommand { get; }

    /// <summary>Ouvre le tiroir en dehors d'une vente : PIN requis sauf paramètre contraire, pas de ligne en caisse.</summary>
    public AppCommand OuvrirTiroirCaisseCommand { get; }

    /// <summary>
    /// Validation avec paiement électronique : même flux que «Valider» (débit du solde client,
    /// pièces, etc.) mais le montant saisi est compté en TPE (paiement mixte possible).
    /// </summary>
    public AppCommand TpeCommand { get; }

    public bool CanClearVente => HasUnsavedModifications();

    /// <summary>
    /// Services or preparations alone are enough to allow validation, even with no product line.
    /// </summary>
    public bool HasAnyLignes => LigneSortieViewModel.ProjectedEntities.Count > 0
        || ServiceLines.Count > 0
        || PreparationLines.Count > 0;

    /// <summary>Le total de session n'est affiché que hors poste rattaché
    /// (c'est le poste principal qui prend ses ventes en charge).</summary>
    public bool AfficherTotalSession => !PosteContext.IsRattache;

    /// <summary>
    /// Whole-session total, queried separately, so it does not depend on which sales are shown.
    /// </summary>
    private decimal _historiqueTotalNet;
    public decimal HistoriqueTotalNet
    {
        get => _historiqueTotalNet;
        private set => SetProperty(ref _historiqueTotalNet, value);
    }

    public ICommand UncheckAllVentesCommand { get; }

    private decimal _selectedVentesTotal;
    public decimal SelectedVentesTotal
    {
        get => _selectedVentesTotal;
        private set => SetProperty(ref _selectedVentesTotal, value);
    }

    private int _selectedVentesCount;
    public int SelectedVentesCount
    {
        get => _selectedVentesCount;
        private set
        {
            if (SetProperty(ref _selectedVentesCount, value))
                RaisePropertyChanged(nameof(HasSelectedVentes));
        }
    }

    public bool HasSelectedVentes => SelectedVentesCount > 0;

    /// <summary>
    /// Remembers which sales carry a handler so every one can be detached on the next change.
    /// </summary>
    private readonly List<SortieVenteLibreSet> _trackedVentes = new();

    private void OnProjectedVentesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Detaching all, then reattaching to the current items, avoids double handlers and keeps
        // removed sales from being updated.
        foreach (var v in _trackedVentes)
            v.PropertyChanged -= OnVentePropertyChanged;
        _trackedVentes.Clear();

        foreach (var v in ProjectedEntities.OfType<SortieVenteLibreSet>())
        {
            _trackedVentes.Add(v);
            v.PropertyChanged += OnVentePropertyChanged;
        }

        // The task is discarded on purpose; its result is applied to HistoriqueTotalNet on the
        // dispatcher.
        _ = RecomputeHistoriqueTotalNetAsync();
        RecomputeSelectedVentesTotal();
    }

    private async Task RecomputeHistoriqueTotalNetAsync()
    {
        // The session total is not displayed on an attached post, so it is not queried there.
        if (PosteContext.IsRattache)
            return;

        try
        {
            var session = PrincipalViewModel.SessionCaisse;
            if (session is null) return;
            int sessionId = session.Id;
            // Queries every sale of the session instead of summing the loaded list.
            var ventes = await _repository.GetAllAsync(v => v.SessionSetId == sessionId);
            decimal total = ventes.Sum(v => v.TotalNet);
            // The continuation may run off the UI thread, so the property is set through the
            // dispatcher.
            await Application.Current.Dispatcher.InvokeAsync(() => HistoriqueTotalNet = total);
        }
        catch
        {
            // Pas bloquant — on laisse la valeur précédente si la requête échoue.
        }
    }

    private void OnVentePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only a change to the checked flag affects the checked total.
        if (e.PropertyName == nameof(SortieVenteLibreSet.IsSelectedForTotal))
            RecomputeSelectedVentesTotal();
    }

    private void RecomputeSelectedVentesTotal()
    {
        // Total and count of the sales the user has checked in the history list.
        var selected = ProjectedEntities.OfType<SortieVenteLibreSet>()
            .Where(x => x.IsSelectedForTotal)
            .ToList();
        SelectedVentesTotal = selected.Sum(x => x.TotalNet);
        SelectedVentesCount = selected.Count;
    }

    private void UncheckAllVentesAction()
    {
        // Setting each flag fires OnVentePropertyChanged, and the final recompute covers an empty
        // list.
        foreach (var v in ProjectedEntities.OfType<SortieVenteLibreSet>())
            v.IsSelectedForTotal = false;
        RecomputeSelectedVentesTotal();
    }

    public event EventHandler InputRequested;

    private void OnEntityPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A change of discount recomputes TotalNet and then raises InputRequested.
        if (e.PropertyName == nameof(SortieVenteLibreSet.TotalRemise))
        {
            this.TotalsUpdateRequestedHandler(sender, e);
            InputRequested?.Invoke(sender, e);
        }
    }

    protected override void TotalsUpdateRequestedHandler(object sender, EventArgs e)
    {
        base.TotalsUpdateRequestedHandler(sender, e);
        if (Entity != null)
        {
            // Base totals run first; then TotalNet = products + services + preparations -
            // discount, e.g. 1000 + 200 + 300 - 50 = 1450.
            Entity.TotalNet = Entity.TotalSortie + ServiceLinesTotal + PreparationLinesTotal - Entity.TotalRemise;
        }
        RaiseCanClearVenteChanged();
    }

    /// <summary>
    /// Central refresh after any change to lines, payment or photos; the null-conditional calls let
    /// it run before all three commands are assigned.
    /// </summary>
    private void RaiseCanClearVenteChanged()
    {
        RaisePropertyChanged(nameof(CanClearVente));
        RaisePropertyChanged(nameof(HasAnyLignes));
        ValiderCommand?.RaiseCanExecuteChanged();
        TpeCommand?.RaiseCanExecuteChanged();
        CreerInstanceCommand?.RaiseCanExecuteChanged();
    }
}
