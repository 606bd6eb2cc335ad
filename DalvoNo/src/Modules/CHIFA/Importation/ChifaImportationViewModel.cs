/*
 * Drives the CHIFA invoice import screen. Picking an invoice from the CHIFA list resolves or
 * creates the client by NSS and rank, then opens a new sale tagged with the invoice number. Lines
 * are scanned or taken over from one of the client's open instances, and they are matched to the
 * invoice detail by the pair (CNAS code, price rounded to the cent). ImporterAction saves the
 * sale, aligning amounts on CHIFA if confirmed, and collects any payment on the card. A debounced
 * background analysis fills each displayed invoice's Analyse, and RaiseEtatImport re-notifies
 * every derived state and ImporterCommand.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Utils;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Importation.Analyse;
using DalvoNo.Modules.CHIFA.Importation.NonImportees;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties;
using DalvoNo.Modules.Sorties.Instances;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DalvoNo.Modules.CHIFA.Importation;

public class ChifaImportationViewModel : SortieEntityViewModel<SortieVenteChifaSet, LigneSortieChifaSet>, INavigationAware, ILigneTransferTarget
{
    private readonly IDialogService _dialogService;
    private readonly ClientsRepository _clientsRepository;
    private readonly ICriticalActionGate _gate;
    private readonly SortieVenteChifaRepository _sortieVenteChifaRepository;
    private readonly AnalyseImportRepository _analyseRepo;
    private readonly OperationsCaisseViewModel _operationsCaisseViewModel;
    /// <summary>
    /// Token of the analysis currently scheduled; PlanifierAnalyse cancels it before starting a new
    /// one, so only the latest run can publish results.
    /// </summary>
    private CancellationTokenSource? _analyseCts;
    /// <summary>
    /// Sorted, pipe-joined invoice numbers of the filter last applied, so an unchanged non-imported
    /// set doesn't trigger another list refresh.
    /// </summary>
    private string? _signatureFiltre;

    private bool _seulementAImporter;
    private FactureImportation? factureImportation;

    /// <summary>
    /// Vrai quand l'écran n'affiche que les factures non importées.
    /// </summary>
    public bool SeulementAImporter
    {
        get => _seulementAImporter;
        // Setting true is downgraded to false while the non-imported bilan isn't established. When
        // SetProperty reports no change, the filter is not reapplied.
        set
        {
            // Tant que les non importées ne sont pas établies, le mode « Non importées » serait un faux vide :
            // on le refuse et on reste en mode « Toutes ».
            if (value && NonImportees?.EstEtabli != true)
            {
                value = false;
            }

            if (!SetProperty(ref _seulementAImporter, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(ToutesLesFactures));
            AppliquerFiltreNonImportees(forcer: true);
        }
    }

    public bool ToutesLesFactures
    {
        get => !SeulementAImporter;
        // Only true does anything: it switches back to « Toutes ». Switching to « Non importées »
        // goes through SeulementAImporter.
        set
        {
            if (value)
            {
                SeulementAImporter = false;
            }
        }
    }

    private SortieVenteChifaSet instanceEnCours;
    public ICollectionView InstancesView { get; }
    public FactureChifaViewModel FactureChifaViewModel { get; }
    public FacturesNonImporteesService NonImportees { get; }

    public DelegateCommand RafraichirNonImporteesCommand { get; }
    public DelegateCommand<FactureImportation> BeginImportationCommand { get; }
    public DelegateCommand AnnulerImportationCommand { get; }

    /// <summary>
    /// Ouvre le module Médicaments pour la ligne sélectionnée, le code CNAS copié au presse-papier pour retrouver
    /// le bon médicament.
    /// </summary>
    public DelegateCommand<LigneEditeurImport> OuvrirMedicamentsCommand { get; }

    public AppCommand ImporterCommand { get; }
    public AppCommand<SortieVenteChifaSet> PrepareInstanceCommand { get; set; }
    public AppCommand AnnulerInstanceCommand { get; set; }
    public FactureImportation? FactureImportation
    {
        get => factureImportation; set => SetProperty(ref factureImportation, value);
    }
    public SortieVenteChifaSet InstanceEnCours
    {
        // Refreshing the view re-runs InstancesFilter, so the instance being taken over disappears
        // from the list and a released one reappears.
        get => instanceEnCours; set
        {
            SetProperty(ref instanceEnCours, value);
            InstancesView?.Refresh();
        }
    }


    public ChifaImportationViewModel(SortieVenteChifaRepository repository, LigneSortieChifaSetRepository ligneSortieRepository,
        LigneSortieChifaImportationViewModel ligneSortieViewModel, IForeignKeyCacheService foreignKeyCacheService,
        IDialogService dialogService, ClientsRepository clientsRepository, ICriticalActionGate gate,
        AnalyseImportRepository analyseRepo, FactureChifaViewModel factureChifaViewModel, FacturesNonImporteesService nonImportees,
        OperationsCaisseViewModel operationsCaisseViewModel)
        : base(repository, ligneSortieRepository, ligneSortieViewModel, foreignKeyCacheService)
    {
        _dialogService = dialogService;
        _clientsRepository = clientsRepository;
        _gate = gate;
        _sortieVenteChifaRepository = repository;
        _analyseRepo = analyseRepo;
        _operationsCaisseViewModel = operationsCaisseViewModel;
        FactureChifaViewModel = factureChifaViewModel;
        NonImportees = nonImportees;
        // The instance list shows the loaded entities minus the instance in progress, filtered by
        // InstancesFilter.
        InstancesView = CollectionViewFactory.Create(ProjectedEntities, InstancesFilter);
        // No instance loads until a client is set; EntityPropertyChangedHandler replaces this
        // predicate once ClientSetId is known.
        RefreshPredicate = l => false;
        // The client's instances come with their lines, which PrepareInstanceAction copies.
        Includs = [nameof(SortieVenteChifaSet.LigneSortieSets)];

        RafraichirNonImporteesCommand = new DelegateCommand(RafraichirNonImportees);
        BeginImportationCommand = new DelegateCommand<FactureImportation>(ExecuterBeginImportation);
        AnnulerImportationCommand = new DelegateCommand(AnnulerImportationAction);
        OuvrirMedicamentsCommand = new DelegateCommand<LigneEditeurImport>(OuvrirMedicaments);
        // Import needs both a matching invoice (totals or lines) and no blocking reason.
        // RaiseEtatImport re-evaluates it whenever lines, the invoice or the analysis change.
        ImporterCommand = new AppCommand(ExecuterImporter, () => CanImporterFactureChifa() && !AImportBloque);
        PrepareInstanceCommand = new AppCommand<SortieVenteChifaSet>(PrepareInstanceAction);
        AnnulerInstanceCommand = new AppCommand(ExecuterAnnulerInstance);

        // After a save the saved instance leaves the list, and a new sale is stamped with the open
        // cash session first.
        AfterValider += ChifaImportationViewModel_AfterValider;
        BeforeValiderNouveau += ChifaImportationViewModel_BeforeValiderNouveau;
        // These subscriptions keep the filter, the derived import state and the analysis in step
        // with the bilan, the entry lines and the displayed invoices.
        NonImportees.PropertyChanged += NonImportees_PropertyChanged;
        LigneSortieViewModel.PropertyChanged += LigneSortieViewModel_PropertyChanged;
        FactureChifaViewModel.ProjectedEntities.CollectionChanged += FacturesAffichees_CollectionChanged;
    }

    private async Task ImporterAction()
    {
        // The permission gate is checked first, so a refusal stops the import before any dialog or
        // change to the entry.
        if (!await _gate.RequireAsync("FactureChifa", "Importer"))
        {
            return;
        }

        if (_repository is not SortieVenteChifaRepository sortieVenteChifaRepository)
        {
            return;
        }

        // When totals differ, the operator must accept aligning the lines on CHIFA's amounts;
        // declining ends the import with nothing saved.
        if (!LesTotauxCorrespondent() && !await ConfirmerEtAlignerSurChifaAsync())
        {
            return;
        }

        // A payment is asked only when the assured part is non-zero. The dialog receives that part
        // and the non-reimbursable total, and cancelling leaves the entry unsaved.
        if (Entity.TotalTrAssure != 0)
        {
            var montantVersé = await VersementImportDialog.PromptAsync(_dialogService, Entity.TotalTrAssure, TotalNonRembourse());
            if (montantVersé is null)
            {
                return; // opérateur annulé
            }

            Entity.Versement = montantVersé.Value;
        }
        // The sale is stamped with the current cash session and time just before saving; a null
        // session throws here.
        Entity.SessionSetId = PrincipalViewModel.SessionCaisse!.Id;
        Entity.Date = DateTime.Now;
        // Kept in a local so the number marked as imported below does not depend on the entry
        // after the reset.
        var numeroImporte = Entity.NumeroFacture;
        // The entry, its scanned lines and the instance taken over (or null) are saved together;
        // the card payment runs only when this returns true.
        var enregistree = await sortieVenteChifaRepository.ValiderSortieVenteChifaImporteAsync(Entity,
                                                                           [.. LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()],
                                                                           InstanceEnCours);
        // Le trigger de vente ne passe aucun encaissement pour une vente CHIFA : le versement saisi
        // s'encaisse sur la carte comme le « Verser » de la vente intégrée, une fois la vente enregistrée.
        if (enregistree)
            await _operationsCaisseViewModel.VerserCarteAsync(Entity.ClientSetId!.Value, FactureImportation!.NumAssure.Trim(), Entity.Versement);

        // Runs after the save attempt: it cancels the entry and clears the instance in progress
        // and the open invoice.
        AnnulerImportationCommand.Execute();

        // La facture vient de partir du stock : la sortir tout de suite de la liste, sans attendre le rechargement.
        NonImportees.NoterImportee(numeroImporte);
        // Re-analyses the displayed invoices so the one just imported gets a fresh state.
        PlanifierAnalyse();
    }

    private Task<bool> ConfirmerEtAlignerSurChifaAsync()
    {
        // Bridges the callback-based confirmation dialog to an awaitable result; lines are
        // realigned inside the callback, before the task completes.
        var tcs = new TaskCompletionSource<bool>();

        // The DalvoNo assured part shown here excludes the non-reimbursable total, the same figure
        // LesTotauxCorrespondent compares with MontAs.
        var message = "Les montants calculés par DalvoNo diffèrent de ceux de la facture CHIFA :\n\n"
                      + $"• Part Assuré   : DalvoNo {Entity.TotalTrAssure - TotalNonRembourse():N2}  →  CHIFA {FactureImportation!.MontAs:N2} DA\n"
                      + $"• Part Officine : DalvoNo {Entity.TotalOfficine:N2}  →  CHIFA {FactureImportation.MontOff:N2} DA\n\n"
                      + "Les produits (code, prix, quantité) correspondent à la facture. "
                      + "Voulez-vous importer en alignant les montants (part assuré, part officine et majorations) sur ceux de CHIFA ?";

        _dialogService.ShowConfirmation(message, "Totaux différents de CHIFA", r =>
        {
            var confirme = r.Result == ButtonResult.OK;
            if (confirme)
            {
                AlignerLignesSurChifa();
            }
            tcs.SetResult(confirme);
        });

        return tcs.Task;
    }

    /// <summary>
    /// Les montants sont ventilés par référence de prix : chaque couple (code CNAS, prix) reçoit les montants
    /// CHIFA correspondants, répartis au prorata des quantités, le dernier lot prenant le reste de l'arrondi.
    /// </summary>
    private void AlignerLignesSurChifa()
    {
        // Only billed lines are realigned; non-reimbursable lines keep their own amounts.
        var lignes = ImportationChifaNonRembourse.Facturees([.. LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()]).ToList();

        // CHIFA amounts are summed per (CNAS code, price rounded to 2 decimals), and a missing
        // amount counts as 0.
        var cibles = FactureImportation!.DetailFacts
            .GroupBy(d => (d.NumEnr, Ppa: Math.Round(d.Ppa, 2)))
            .ToDictionary(g => g.Key, g => (Ass: g.Sum(d => d.MontAs ?? 0), Loc: g.Sum(d => d.MajLocal ?? 0), Sub: g.Sum(d => d.MajSub ?? 0)));

        foreach (var cle in lignes.GroupBy(l => (l.CodeCNAS, Ppa: Math.Round(l.PrixVente, 2))))
        {
            // A code/price pair absent from the invoice keeps its computed amounts.
            if (!cibles.TryGetValue(cle.Key, out var cible))
            {
                continue;
            }

            var theorique = cle.ToList();
            var quantiteTheorique = theorique.Sum(l => l.Qte);
            // A group with zero total quantity is skipped; without this check the prorata below
            // would divide by zero.
            if (quantiteTheorique <= 0)
            {
                continue;
            }

            decimal repartiAss = 0, repartiLoc = 0, repartiSub = 0;
            for (var i = 0; i < theorique.Count; i++)
            {
                var item = theorique[i];
                var dernier = i == theorique.Count - 1;
                // Example: CHIFA assured 100.00 over lots of quantity 1 and 2 gives round(100 × 1
                // / 3, 2) = 33.33 for the first lot, and the last takes 100 − 33.33 = 66.67, so
                // the group always sums exactly to CHIFA's figure.
                var assure = dernier ? cible.Ass - repartiAss : Math.Round(cible.Ass * item.Qte / quantiteTheorique, 2);
                var local = dernier ? cible.Loc - repartiLoc : Math.Round(cible.Loc * item.Qte / quantiteTheorique, 2);
                var sub = dernier ? cible.Sub - repartiSub : Math.Round(cible.Sub * item.Qte / quantiteTheorique, 2);

                repartiAss += assure;
                repartiLoc += local;
                repartiSub += sub;

                // L'officine prend le reste du prix.
                item.MontantPS = item.TotalVente - assure;
                item.MtAssure = assure;
                item.MajLocal = local;
                item.MajSub = sub;
            }
        }

        // Sale totals are rebuilt from the realigned lines so TotalTrAssure and TotalOfficine
        // reflect the new amounts.
        Entity!.RecalculerAggregatsLignes([.. LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()]);
    }

    private bool InstancesFilter(object obj)
    {
        // Hides the instance in progress. With none, entities with Id 0 are hidden instead, and
        // any object without an int key is hidden.
        if (obj is IPKable<int> o)
        {
            return o.Id != (InstanceEnCours?.Id ?? 0);
        }
        return false;
    }

    private async Task AnnulerInstanceActionAsync()
    {
        // Only a stored instance (Id > 0) triggers a reload of the client's instances and clears
        // the entry lines copied from it.
        if (InstanceEnCours != null && InstanceEnCours.Id > 0)
        {
            RefreshCommand.Execute();

            // The client id is kept in a local and written back after the lines are cleared, so
            // the entry stays attached to the same client.
            var clientSetId = Entity.ClientSetId.Value;
            LigneSortieViewModel.ProjectedEntities.Clear();
            Entity.ClientSetId = clientSetId;
        }
        InstanceEnCours = null!;
    }
    private void PrepareInstanceAction(SortieVenteChifaSet sortieVenteChifa)
    {
        // The entry is rebuilt from scratch from the chosen instance: invoice lines first, then
        // the instance's lines that are not billed.
        LigneSortieViewModel.ProjectedEntities.Clear();
        
        foreach(var itemFacture in FactureImportation!.DetailFacts)
        {
            // Instance lines match an invoice detail by CNAS code and by price rounded to the
            // cent, the same key used for alignment and coverage.
            var lignesCorrespondantes = sortieVenteChifa.LigneSortieSets.OfType<LigneSortieChifaSet>()
                                                      .Where(i => i.CodeCNAS == itemFacture.NumEnr
                                                               && Math.Round(i.PrixVente, 2) == Math.Round(itemFacture.Ppa, 2)).ToList();
            // Remaining invoice quantity to take from the instance, cast to int.
            var reste = (int)itemFacture.Qte;

            foreach (var ligneFacturee in lignesCorrespondantes)
            {
                // Le code CNAS est l'identité produit : c'est lui qui a servi à rapprocher la ligne de la facture.
                ligneFacturee.ApplicTR = itemFacture.ApplicTr!.Value;
                ligneFacturee.TarifRef = itemFacture.TarifRef!.Value;
                ligneFacturee.IsRembourse = itemFacture.Remboursable!.Value;
                ligneFacturee.Taux = Entity.Taux;
                if (reste <= 0) break;

                ligneFacturee.TarifRef = itemFacture.TarifRef!.Value;
                ligneFacturee.ApplicTR = itemFacture.ApplicTr!.Value;

                // Example: invoice quantity 5 against instance lines of 3 and 4. The 3 is cloned
                // whole and removed from the instance, leaving 2; the 4 is split, so the instance
                // keeps 2 and a clone of 2 with Id 0 joins the entry.
                if (ligneFacturee.Qte <= reste)
                {
                    reste -= (int)ligneFacturee.Qte;
                    var ligneADupliquer = ligneFacturee.Clone();
                    ligneADupliquer.SortieId = 0;
                    LigneSortieViewModel.ProjectedEntities.Add(ligneADupliquer);
                    sortieVenteChifa.LigneSortieSets.Remove(ligneFacturee);
                }
                else
                {
                    ligneFacturee.Qte -= reste;

                    var ligneADupliquer = ligneFacturee.Clone();
                    ligneADupliquer.Qte = reste;
                    ligneADupliquer.Id = 0;
                    LigneSortieViewModel.ProjectedEntities.Add(ligneADupliquer);
                    ligneADupliquer.SortieId = 0;
                    reste = 0;
                }
            }
        }

        // Lines that are not billed are moved whole from the instance into the entry.
        foreach (var ligne in ImportationChifaNonRembourse.AReprendreDeLInstance(sortieVenteChifa))
        {
            var ligneADupliquer = ligne.Clone();
            ligneADupliquer.SortieId = 0;
            LigneSortieViewModel.ProjectedEntities.Add(ligneADupliquer);
            sortieVenteChifa.LigneSortieSets.Remove(ligne);
        }
        // Setting the instance also refreshes InstancesView, which then hides this instance.
        InstanceEnCours = sortieVenteChifa;
    }
    public override async Task EntityPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
    {
        await base.EntityPropertyChangedHandler(sender, e);

        // Any entry change can alter coverage and matching, so the derived import state is raised
        // first.
        RaiseEtatImport();

        if (e.PropertyName == nameof(Entity.ClientSetId))
        {
            // Once a client is set, only that client's open, unsettled instances load; clearing
            // the client loads none.
            RefreshPredicate = Entity.ClientSetId > 0
                                  ? l => l.ClientSetId == Entity.ClientSetId && l.IsInstance && !l.IsInstanceReglee
                                  : l => false;
            RefreshCommand.Execute();
        }
    }

   
    private void ChifaImportationViewModel_AfterValider(object? sender, EventArgs e)
    {
        if (sender is IPKable<int> s)
        {
            // Only a stored entity is removed from the loaded instances; a new entity has no row
            // to remove.
            if (s.Id > 0)
            {
                ProjectedEntities.Remove(ProjectedEntities.FirstOrDefault(i => i.Id == s.Id)!);
            }
        }
    }
   
    private void ChifaImportationViewModel_BeforeValiderNouveau(object? sender, EventArgs e)
    {
       Entity.SessionSetId = PrincipalViewModel.SessionCaisse!.Id;
    }

    protected override void TotalsUpdateRequestedHandler(object? sender, EventArgs e)
    {
        base.TotalsUpdateRequestedHandler(sender, e);

        if (Entity is null)
        {
            return;
        }

        // Les agrégats de la sortie sont recalculés à partir de ses lignes.
        Entity.RecalculerAggregatsLignes([.. LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()]);
    }

    public bool CanAccept(object ligne, object source, object target)
    {
        // A transfer is accepted only for a stored line moved between two different CHIFA
        // instances.
        return ligne is LigneSortieChifaSet l && l.Id > 0 && source is SortieVenteChifaSet src && target is SortieVenteChifaSet dst && src.Id != dst.Id;
    }
    public void Accept(object ligne, object source, object target)
    {
        if (ligne is LigneSortieChifaSet l && source is SortieVenteChifaSet src && target is SortieVenteChifaSet dst && src.Id != dst.Id)
            _ = TransfererLigneVersInstanceAsync(l, src, dst);
    }
    private async Task TransfererLigneVersInstanceAsync(LigneSortieChifaSet ligne, SortieVenteChifaSet source, SortieVenteChifaSet cible)
    {
        try
        {
            // The repository moves the line first; on failure an error is shown and the in-memory
            // collections stay untouched.
            await _sortieVenteChifaRepository.TransfererLigneVersInstanceAsync(ligne.Id, cible.Id);
        }
        catch (Exception ex)
        {
            _dialogService.ShowError($"Échec du transfert : {ex.Message}");
            return;
        }

        // The in-memory move repeats the stored one so both instance lists show the line in its
        // new place without a reload.
        source.LigneSortieSets.Remove(ligne);
        ligne.SortieId = cible.Id;
        cible.LigneSortieSets.Add(ligne);

        _dialogService.ShowSuccess(
            $"« {ligne.Produit} » transféré vers l'instance du {cible.Date:dd/MM/yyyy HH:mm}.");
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs args)
    {
        base.OnPropertyChanged(args);
        if (args.PropertyName == nameof(FactureImportation))
        {
            ((LigneSortieChifaImportationViewModel)LigneSortieViewModel).FactureImportation = FactureImportation;
            RaiseEtatImport();
        }
    }

    private bool CanImporterFactureChifa()
    {
        // Import requires the entry to carry the trimmed invoice number and a client. Totals may
        // differ as long as the lines match; ImporterAction then asks to align.
        return FactureImportation != null
            && Entity != null
            && !string.IsNullOrEmpty(FactureImportation.NumFact)
            && Entity.NumeroFacture == FactureImportation.NumFact.Trim()
               && Entity.ClientSetId.HasValue
               && (LesTotauxCorrespondent() || LesLignesCorrespondentAChifa());
    }

    /// <summary>
    /// La part du patient qui n'est pas remboursable.
    /// </summary>
    private decimal TotalNonRembourse() => ImportationChifaNonRembourse.Total([.. LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()]);

    private bool LesTotauxCorrespondent()
    {
        // An exact decimal comparison: a one-centime difference counts as a mismatch.
        return Entity != null
           && FactureImportation != null
                  && Entity.TotalTrAssure - TotalNonRembourse() == FactureImportation.MontAs
                  && Entity.TotalOfficine == FactureImportation.MontOff;

    }

    /// <summary>
    /// L'ensemble des lignes importées correspond à l'ensemble des lignes de la facture CHIFA,
    /// en comparant (code CNAS, prix arrondi au centime, quantité) avec multiplicités.
    /// </summary>
    private bool LesLignesCorrespondentAChifa()
    {
        if (FactureImportation?.DetailFacts == null)
        {
            return false;
        }

        // Seules les lignes facturées entrent dans la comparaison.
        var lignesReelles = ImportationChifaNonRembourse.Facturees(LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()).ToList();

        if (lignesReelles.Count == 0)
        {
            return false;
        }

        // Quantities are summed per key, so lots split differently still match. Example: two
        // scanned lots of 1 at 120.004 and 119.996 both round to 120.00 and match one CHIFA line
        // of quantity 2.
        var theoreticLigneCounts = lignesReelles
            .GroupBy(l => (Code: l.CodeCNAS, Prix: Math.Round(l.PrixVente, 2)))
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Qte));
        var facturedLigneCounts = FactureImportation.DetailFacts
            .GroupBy(d => (Code: d.NumEnr, Prix: Math.Round(d.Ppa, 2)))
            .ToDictionary(g => g.Key, g => g.Sum(d => d.Qte));

        // Equal key counts plus every CHIFA key found with the same quantity means there are no
        // extra or missing keys on either side.
        if (theoreticLigneCounts.Count != facturedLigneCounts.Count)
        {
            return false;
        }

        foreach (var entry in facturedLigneCounts)
        {
            if (!theoreticLigneCounts.TryGetValue(entry.Key, out var qty) || qty != entry.Value)
            {
                return false;
            }
        }

        return true;
    }

    #region Analyse des factures à importer

    /// <summary>
    /// Nombre de lignes de la facture ouverte couvertes par les lots scannés.
    /// </summary>
    public string ProgressionImport
    {
        get
        {
            var facture = FactureImportation;
            // Empty when no invoice is open or it has no detail lines.
            if (facture?.DetailFacts is not { Count: > 0 } lignes)
            {
                return "";
            }

            // A line counts only when scanned quantity reaches its billed quantity. Example: 2 of
            // 3 lines covered gives « 2 / 3 lignes couvertes par un lot ».
            int couvertes = lignes.Count(d => QteCouverte(d.NumEnr, d.Ppa) >= d.Qte);
            return $"{couvertes} / {lignes.Count} ligne{(lignes.Count > 1 ? "s" : "")} couverte{(lignes.Count > 1 ? "s" : "")} par un lot";
        }
    }

    public IReadOnlyList<LigneEditeurImport> LignesEditeur
    {
        get
        {
            // Without an analysis there are no editor lines, and RaisonImportBloque falls back to
            // the per-line quantity list.
            var jugees = FactureImportation?.Analyse?.LignesJugees;
            if (jugees is null)
            {
                return [];
            }

            // Le détail « scanné » : les lots de la saisie retrouvés par leur couple (code, prix), comme l'import.
            var lignes = LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>().ToList();
            // Each judged line carries its covered quantity and one text per scanned lot, found
            // with the same code and rounded-price key as QteCouverte.
            return jugees.Select(l => new LigneEditeurImport(l,
                                                              QteCouverte(l.CodeCnas, l.Ppa),
                                                              [.. lignes.Where(x => x.CodeCNAS == l.CodeCnas && Math.Round(x.PrixVente, 2) == Math.Round(l.Ppa, 2))
                                                                        .Select(x => $"✓ Scanné : CB {x.CodeBarre} · × {x.Qte:0.##}")])).ToList();
        }
    }

    /// <summary>
    /// Avertissement affiché quand l'analyse juge que la facture n'est pas attendue à l'import.
    /// </summary>
    public string AvertissementImport
    {
        get
        {
            var a = FactureImportation?.Analyse;
            // No warning when there is no analysis, when import is expected, or when the invoice
            // is already imported.
            if (a is null || a.ImportAttendu || a.Etat == EtatFactureImport.Importee)
            {
                return "";
            }

            return a.Raison + " L'importer sortira ces lots du stock, pour des boîtes peut-être déjà sorties.";
        }
    }
    /// <summary>
    /// Raised with AvertissementImport by RaiseEtatImport, which keeps both notifications in step.
    /// </summary>
    public bool AAvertissementImport => AvertissementImport.Length > 0;

    /// <summary>
    /// Copie le code CNAS au presse-papier puis ouvre Médicaments : l'opérateur colle le code dans la recherche,
    /// corrige, et revient ici.
    /// </summary>
    private void OuvrirMedicaments(LigneEditeurImport? ligne)
    {
        if (ligne is null) return;
        // A clipboard failure is ignored so navigation to Médicaments still happens.
        try { Clipboard.SetText(ligne.Ligne.CodeCnas); } catch { /* presse-papier indisponible : on garde l'ouverture */ }

        PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "MedicamentsView");
        _dialogService.ShowSuccess($"Code CNAS {ligne.Ligne.CodeCnas} copié : collez-le dans la recherche de Médicaments, puis revenez importer.");
    }

    /// <summary>
    /// Raison de blocage avec compteurs (« Quantité non couverte (8/30) »).
    /// </summary>
    public string RaisonImportBloque
    {
        get
        {
            // Checks run in order: client, then analysed lines, then raw coverage, then the
            // overall match; the first reason found is returned.
            if (FactureImportation is null || Entity is null)
            {
                return "";
            }

            if (!Entity.ClientSetId.HasValue)
            {
                return "Bénéficiaire non rattaché à une fiche client.";
            }

            var lignes = LignesEditeur;
            if (lignes.Count > 0)
            {
                // Per-line reasons come from LigneEditeurImport.RaisonBlocage; an empty string
                // means none of the analysed lines blocks.
                var raison = LigneEditeurImport.RaisonBlocage(lignes);
                if (raison.Length > 0)
                {
                    return raison;
                }

                return CanImporterFactureChifa() ? "" : "Les lots choisis ne correspondent pas à la facture (code CNAS, prix ou quantité).";
            }

            // Sans analyse : les lignes non couvertes sont nommées avec leurs quantités.
            var manquants = FactureImportation.DetailFacts
                .Where(d => QteCouverte(d.NumEnr, d.Ppa) < d.Qte)
                .Select(d => $"{(d.MedicamentDisplay ?? d.NumEnr).Trim()} ({QteCouverte(d.NumEnr, d.Ppa):0.##}/{d.Qte:0.##})")
                .ToList();
            if (manquants.Count > 0)
            {
                return "◌ À scanner : " + string.Join(", ", manquants) + ".";
            }

            return CanImporterFactureChifa() ? "" : "Les lots choisis ne correspondent pas à la facture (code CNAS, prix ou quantité).";
        }
    }

    /// <summary>
    /// Any non-empty reason blocks ImporterCommand through its can-execute predicate.
    /// </summary>
    public bool AImportBloque => RaisonImportBloque.Length > 0;

    /// <summary>
    /// Notifie les propriétés dérivées de la facture ouverte et de ses lignes.
    /// </summary>
    private void RaiseEtatImport()
    {
        RaisePropertyChanged(nameof(ProgressionImport));
        RaisePropertyChanged(nameof(LignesEditeur));
        RaisePropertyChanged(nameof(AvertissementImport));
        RaisePropertyChanged(nameof(AAvertissementImport));
        RaisePropertyChanged(nameof(RaisonImportBloque));
        RaisePropertyChanged(nameof(AImportBloque));
        // ImporterCommand may still be null during construction, hence the conditional call.
        ImporterCommand?.RaiseCanExecuteChanged();
    }

    #endregion Analyse des factures à importer

    private void NonImportees_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it is handled like a
        // change of Bilan.
        if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != nameof(FacturesNonImporteesService.Bilan))
        {
            return;
        }

        // Sans bilan établi, le mode « Non importées » n'a plus de sens.
        if (SeulementAImporter && !NonImportees.EstEtabli)
        {
            // Setting false re-applies the filter through the setter, so returning here avoids a
            // second refresh.
            SeulementAImporter = false; // repasse en « Toutes »
            return;                     // le basculement relance le filtre
        }

        AppliquerFiltreNonImportees(forcer: false);
        PlanifierAnalyse();
    }

    /// <summary>
    /// En mode « Non importées », restreint la liste aux factures du bilan des non importées ; sinon la liste
    /// redevient complète.
    /// </summary>
    private void AppliquerFiltreNonImportees(bool forcer)
    {
        if (FactureChifaViewModel == null)
        {
            return;
        }

        if (!SeulementAImporter)
        {
            // Already unfiltered and not forced: the list refresh is skipped.
            if (FactureChifaViewModel.BaseFilter == null && !forcer)
            {
                return;
            }
            // Resetting the signature makes the next switch to « Non importées » apply its filter
            // even with the same numbers.
            _signatureFiltre = string.Empty;
            FactureChifaViewModel.BaseFilter = null;
            FactureChifaViewModel.RefreshCommand.Execute();
            return;
        }

        var numeros = NonImportees.Bilan.NumerosBruts();
        // Sorting makes the signature independent of order: numbers B, A and A, B both give « A|B
        // ».
        var signature = string.Join("|", numeros.OrderBy(n => n, StringComparer.Ordinal));
        if (!forcer && signature == _signatureFiltre)
        {
            return;
        }
        _signatureFiltre = signature;

        // The expression captures the current list of numbers; a new bilan needs a new expression,
        // built on the next call.
        Expression<Func<Facture, bool>> filtre = f => numeros.Contains(f.NumFact);
        FactureChifaViewModel.BaseFilter = filtre;
        FactureChifaViewModel.RefreshCommand.Execute();
    }

    private void AnnulerImportationAction()
    {
        // Cancels the entry, then forgets the instance and the invoice; clearing
        // FactureImportation also clears it on the line view model through OnPropertyChanged.
        AnnulerCommand.Execute();
        InstanceEnCours = null!;
        FactureImportation = null;
    }

    /// <summary>
    /// Démarre l'import d'une facture : le client est résolu (et créé s'il est inconnu) sur NSS + Rang.
    /// </summary>
    private async Task BeginImportationAction(FactureImportation importation)
    {
        // Une facture que l'analyse juge « pas à importer » : on demande confirmation avant de sortir ses lots du stock.
        var etat = importation.Analyse;
        // Confirmation is asked only when the analysis exists, judges import not expected, and the
        // invoice isn't already imported.
        if (etat is not null && !etat.ImportAttendu && etat.Etat != EtatFactureImport.Importee)
        {
            var tcs = new TaskCompletionSource<bool>();
            _dialogService.ShowConfirmation(
                etat.Raison + "\n\n" + etat.AFaire
                + "\n\nL'importer quand même sortira ses lots du stock. Continuer ?",
                "Importer une facture qui n'est pas à importer",
                r => tcs.TrySetResult(r.Result == ButtonResult.OK));
            if (!await tcs.Task)
            {
                return;
            }
        }

        // An invoice number already on a sale is refused with a message, so one invoice cannot be
        // imported twice.
        if (!_repository.Any(f => f.NumeroFacture == importation.NumFact.Trim()))
        {
            NouveauCommand.Execute();

            // The client is looked up by trimmed NSS and rank; an unknown pair creates a new
            // active client from the invoice's beneficiary.
            var client = await _clientsRepository.GetFirstOrDefaultAsync(c => c.NSS == importation.NumAssure.Trim() && c.Rang == importation.RangAd.Trim());
            if (client is null)
            {
                var nouveauClient = new ClientSet
                {
                    NSS = importation.NumAssure.Trim(),
                    Rang = importation.RangAd,
                    CentrePayeur = importation.CodeCentreAs,
                    Actif = true,
                    Nom = importation.Beneficiaire.Nom,
                    Prenom = importation.Beneficiaire.Prenom,
                    TP = importation.Taux == '1' ? 0.8M : importation.Taux == '2' ? 1M : 0,
                    FinDroits = importation.DateFinDroitBenef?.ToDateTime(TimeOnly.MinValue)
                };
                // A null result from AddAsync throws, so the entry never gets a missing client id.
                client = await _clientsRepository.AddAsync(nouveauClient, null)
                         ?? throw new Exception("Can not add the non exisiting client to the DB");
            }

            Entity.ClientSetId = client.Id;
            Entity.Taux = importation.Taux == '1' ? 0.8M : importation.Taux == '2' ? 1M : 0;
            Entity.NumeroFacture = importation.NumFact.Trim();

            // The invoice is set after the entry fields, so the derived state raised by this
            // assignment sees the complete entry.
            FactureImportation = importation;

            RaiseRequestingInputEvent();
        }
        else
        {
            _dialogService.ShowMessage("Cette facture a déjà été importée.");
        }
    }
    #region Analyse de la facture ouverte

    /// <summary>
    /// Relance l'analyse des factures affichées, en annulant celle qui serait encore en cours.
    /// </summary>
    private void PlanifierAnalyse()
    {
        _analyseCts?.Cancel();
        // The previous run is cancelled before a new token is stored, so at most one run can reach
        // the results.
        var cts = _analyseCts = new CancellationTokenSource();
        _ = AnalyserPageAsync(cts.Token);
    }

    /// <summary>
    /// Analyse les factures affichées après un court délai ; une nouvelle demande annule la précédente.
    /// </summary>
    private async Task AnalyserPageAsync(CancellationToken ct)
    {
        try
        {
            // Debounce: a burst of list changes within 250 ms cancels earlier runs, and only the
            // last one loads data.
            await Task.Delay(250, ct);

            var factures = FactureChifaViewModel.ProjectedEntities.OfType<FactureImportation>().ToList();
            if (factures.Count == 0)
            {
                return;
            }

            // Faits bornés aux factures affichées.
            var contexte = await _analyseRepo.ChargerAsync(factures, ct);
            // Checked again after loading, so a run superseded during the query doesn't overwrite
            // newer analyses.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            var bilan = NonImportees.Bilan;
            var heure = DateTime.Now;
            foreach (var f in factures)
            {
                // Every invoice is judged at the same timestamp and against the same bilan and
                // period label.
                f.Analyse = AnalyseImport.Analyser(AnalyseImportRepository.Faits(f, contexte, bilan, NonImportees.PeriodeLibelle, heure));
            }

            RaiseEtatImport();
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// Quantité de ce code à ce prix déjà scannée dans les lignes de la saisie.
    /// </summary>
    private decimal QteCouverte(string codeCnas, decimal ppa)
        => LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()
           .Where(l => l.CodeCNAS == codeCnas && Math.Round(l.PrixVente, 2) == Math.Round(ppa, 2))
           .Sum(l => l.Qte);


    private void LigneSortieViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a replacement of the whole line collection triggers this; other line changes reach
        // RaiseEtatImport through EntityPropertyChangedHandler.
        if (e.PropertyName == nameof(LigneSortieViewModel.ProjectedEntities))
        {
            RaiseEtatImport();
        }
    }

    private void FacturesAffichees_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Each change to the displayed invoices, including a filter refresh, reschedules the
        // analysis.
        PlanifierAnalyse();
    }

    #endregion Analyse de la facture ouverte

    private void RafraichirNonImportees()
    {
        // Fire-and-forget: the bilan's change notification then drives the filter and the
        // analysis.
        _ = NonImportees.RafraichirAsync();
    }

    /// <summary>
    /// The async void wrappers let delegate commands run the async actions; exceptions in the
    /// awaited tasks surface here.
    /// </summary>
    private async void ExecuterBeginImportation(FactureImportation facture)
    {
        await BeginImportationAction(facture);
    }

    private async void ExecuterImporter()
    {
        await ImporterAction();
    }

    private async void ExecuterAnnulerInstance()
    {
        await AnnulerInstanceActionAsync();
    }

    /// <summary>
    /// The same instance is reused on every navigation, so an import in progress survives tab
    /// switches.
    /// </summary>
    public override bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Without an open cash session the tab closes and nothing loads.
        if (!EnsureSessionOrCloseTab())
        {
            return;
        }

        var parameters = navigationContext?.Parameters;
        if (parameters == null)
        {
            // Opened from the sidebar: the invoice list is loaded in the current mode.
            AppliquerFiltreNonImportees(forcer: true);
            return;
        }

        // « Non importées » is requested only when no import is in progress; the setter may still
        // refuse it.
        if (parameters.TryGetValue("AImporter", out bool seulementAImporter)
            && seulementAImporter
            && FactureImportation == null)
        {
            // On affiche seulement les factures à importer.
            SeulementAImporter = true;
        }

        // In « Toutes » (or when « Non importées » is refused) the list is loaded here; switching
        // to « Non importées » has loaded it already.
        if (!SeulementAImporter)
        {
            AppliquerFiltreNonImportees(forcer: true);
        }

        // An invoice number opens that invoice once the list has loaded it, unless an import is
        // already open.
        if (parameters.TryGetValue("NumFact", out string numFact)
            && !string.IsNullOrWhiteSpace(numFact)
            && FactureImportation == null)
        {
            _ = DemarrerImportationDeAsync(numFact);
        }
    }

    /// <summary>
    /// Ouvre une facture à importer dès que la liste la connaît (chargement asynchrone).
    /// </summary>
    private async Task DemarrerImportationDeAsync(string numFact)
    {
        // Invoice numbers are compared through FacturesNonImportees.Cle on both sides rather than
        // as raw strings.
        var cle = FacturesNonImportees.Cle(numFact);
        // Up to 40 tries of 150 ms, about 6 seconds, then it gives up silently.
        for (int essai = 0; essai < 40; essai++)
        {
            if (FactureImportation != null)
            {
                return; // l'utilisateur a choisi entre-temps
            }

            var facture = FactureChifaViewModel.ProjectedEntities.OfType<FactureImportation>()
                                               .FirstOrDefault(f => FacturesNonImportees.Cle(f.NumFact) == cle);
            if (facture != null)
            {
                // Goes through the command so the analysis confirmation and the duplicate check in
                // BeginImportationAction still apply.
                BeginImportationCommand.Execute(facture);
                return;
            }

            await Task.Delay(150); // la liste se charge en arrière-plan
        }
    }
}
