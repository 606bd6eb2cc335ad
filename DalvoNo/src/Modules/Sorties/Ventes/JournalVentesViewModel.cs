/*
 * Shows counter sales as a paged, searchable journal with running sums, and fills one sale's
 * detail when a row is opened. The search model's generated predicate drives both the page query
 * and the sums: one handler sets Projector and Predicate, and a second one recomputes
 * JournalTotaux. Opening a row runs ConsultEntityAction, which loads lines, services, preparations
 * and the invoice flag into a SortieVenteLibreJournalEntity before it becomes DisplayedEntity. The
 * entity watches the shared line view model to keep its return figures current. A factory supplies
 * the fixed search fields.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.Ventes.VentesAVerifier;
using DalvoNo.Modules.Sorties.FacturesVentes;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using DalvoNo.Ressources.UserControls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Sorties.Ventes;

[SecureResource("JournalVentes")]
public class JournalVentesViewModel : EntityViewModel<SortieVenteLibreSet>,
    IViewModelHeader, IJournalTotaux
{
    /// <summary>
    /// Static entry point for the sidebar. It navigates to the journal tab first and only then
    /// warns when no cash session is open, so the journal opens either way.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Ventes libres",
        ToolTip = "Ouvre le journal des ventes libres (comptoir)",
        Icon1Path = "pack://application:,,,/Ressources/Icons/JournalVentesSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/JournalVentesSidebar2.png"
    };
    /// <summary>
    /// One shared instance serves every opened sale. ConsultEntityAction changes its
    /// RefreshPredicate and reloads it, so opening another sale replaces the lines that the
    /// previously opened entity points to.
    /// </summary>
    private readonly LigneSortieViewModel<LigneSortieSet> _ligneSortieViewModel;
    private readonly Repository<LigneServiceVenteLibreSet> _ligneServiceRepository;
    private readonly Repository<LignePreparationVenteSet> _lignePreparationRepository;
    private readonly FactureVenteRepository _factureRepo;
    private readonly Func<AppDbContext> _dbFactory;
    private readonly DalvoNo.Core.Searching.SearchViewModel<SortieVenteLibreSet> _searchVm;
    /// <summary>La recherche du journal, que la vue montre (le journal la garde pour sa projection).</summary>
    public new DalvoNo.Core.Searching.SearchViewModel<SortieVenteLibreSet> SearchViewModel => _searchVm;
    private readonly DalvoNo.Core.Security.Services.ISecurityService _security;
    public ObservableCollection<JournalTotal> JournalTotaux { get; }
    /// <summary>
    /// Builds the list of columns to sum, asks JournalTotauxCalculateur for sums filtered by the
    /// current search predicate (null when no search has run), and then replaces the contents of
    /// JournalTotaux with the results.
    /// </summary>
    private async Task RafraichirTotauxAsync()
    {
        // When _security is null the comparison gives null == false, which is false, so the totals
        // are still computed.
        if (_security?.CanExecute("TotauxSorties", "Read") == false) return;
        var toutesColonnes = new List<(string Nom, System.Linq.Expressions.Expression<Func<SortieVenteLibreSet, decimal>> Selector)>
        {
            ("Total net", s => s.TotalNet),
        };
        // The ?? true adds the profit column when no security service is present. For example,
        // with access allowed the result holds two sums, "Total net" and "Bénéfice"; without it,
        // only "Total net".
        if (_security?.CanExecute("Marges", "Read") ?? true)
            toutesColonnes.Add(("Bénéfice", s => s.TotalMarge));
        var totaux = await JournalTotauxCalculateur.SommesAsync(
            _dbFactory,
            _searchVm?.GeneratedLinqPredicate,
            toutesColonnes.ToArray());
        // The Clear and Add calls run through the dispatcher so that the bound collection changes
        // on the UI thread, whatever thread the await resumed on.
        Application.Current.Dispatcher.Invoke(() =>
        {
            JournalTotaux.Clear();
            foreach (var t in totaux)
                JournalTotaux.Add(t);
        });
    }
    public JournalVentesViewModel(LigneSortieViewModel<LigneSortieSet> ligneSortieViewModel,
    Repository<LigneServiceVenteLibreSet> ligneServiceRepository,
    Repository<LignePreparationVenteSet> lignePreparationRepository,
    FactureVenteRepository factureRepo,
    TicketCaisseService ticketCaisseService,
    Repository<SortieVenteLibreSet> repository,
    Func<DalvoNo.Models.AppDbContext> dbFactory,
    DalvoNo.Core.Security.Services.ISecurityService security) : base(repository, s => s.Id)
    {
        JournalTotaux = new ObservableCollection<JournalTotal>();
        _dbFactory = dbFactory;
        _security = security;
        _ligneSortieViewModel = ligneSortieViewModel;
        _ligneServiceRepository = ligneServiceRepository;
        _lignePreparationRepository = lignePreparationRepository;
        _factureRepo = factureRepo;
        // CreateSearchViewModel attaches its page handler before the totals handler on the next
        // line. Each new predicate therefore updates Predicate first and then starts the sums; the
        // discarded task lets the event return without waiting.
        _searchVm = CreateSearchViewModel();
        _searchVm.LinqPredicateGenerated += (_, _) => _ = RafraichirTotauxAsync();
        DisplayEntity = new DelegateCommand<SortieVenteLibreJournalEntity>(async e => await ConsultEntityAction(e));
        // Sorts newest sales first.
        RefreshOrder = "Date desc";
        // Flattens each sale into display strings inside the query. A sale with no employee shows
        // "Admin", while a missing client, till or session stays null. The session is shown as its
        // Id in text.
        CurrentProjector = s => new SortieVenteLibreJournalEntity
        {
            Id = s.Id,
            ClientSetId = s.ClientSetId,
            Client = s.ClientSet != null ? s.ClientSet.Nom + " " + s.ClientSet.Prenom : null,
            Employe = s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : "Admin",
            Date = s.Date,
            TotalRemise = s.TotalRemise,
            TotalSortie = s.TotalSortie,
            TotalMarge = s.TotalMarge,
            TotalNet = s.TotalNet,
            Caisse = s.SessionSet != null && s.SessionSet.PosteSet != null ? s.SessionSet.PosteSet.NomCaisse : null,
            Session = s.SessionSet != null ? s.SessionSet.Id.ToString() : null,
            CreeParAffichage = s.CreatedByEmploye != null ? s.CreatedByEmploye.Nom + " " + s.CreatedByEmploye.Prenom : null,
            CreatedAt = s.CreatedAt,
            ModifieParAffichage = s.LastModifiedByEmploye != null ? s.LastModifiedByEmploye.Nom + " " + s.LastModifiedByEmploye.Prenom : null,
            LastModifiedAt = s.LastModifiedAt,
        };
        // The base refresh command is replaced and run here, after the search model and
        // CurrentProjector exist. The first load therefore uses this projector and any search
        // predicate, and it also computes the first totals.
        base.RefreshCommand = new DelegateCommand(RefreshCommandAction);
        base.RefreshCommand.Execute();
        PrimaryCommand = new DelegateCommand(NouvelleVenteCommand);
        FacturerCommand = new DelegateCommand<SortieVenteLibreJournalEntity>(entity =>
        {
            // A null row does nothing. Otherwise the sale Id goes to FactureVenteView under the
            // key "SortieVenteLibreId".
            if (entity == null) return;
            var param = new NavigationParameters { { "SortieVenteLibreId", entity.Id } };
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "FactureVenteView", param);
        });
    }
    public ICommand FacturerCommand { get; }

    private DalvoNo.Core.Searching.SearchViewModel<SortieVenteLibreSet> CreateSearchViewModel()
    {
        var search = new DalvoNo.Core.Searching.SearchViewModel<SortieVenteLibreSet>(_dbFactory, new VenteLibreFixedCriterionDefinitionsFactory());
        // The journal keeps its own projection, so a search reloads the page with it.
        search.LinqPredicateGenerated += (_, _) =>
        {
            Projector = CurrentProjector;
            // When the search produces no predicate, the page falls back to RefreshPredicate
            // instead of staying unfiltered.
            Predicate = search.GeneratedLinqPredicate ?? RefreshPredicate;
        };
        return search;
    }

    private void RefreshCommandAction()
    {
        Projector = CurrentProjector;
        // Same fallback as the search handler, so a manual refresh keeps the active search filter.
        Predicate = _searchVm?.GeneratedLinqPredicate ?? RefreshPredicate;
        _ = RafraichirTotauxAsync();
    }
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/SortiesSidebar1.png";
    public string Title => "Ventes libres";
    public ICommand PrimaryCommand { get; }
    private void NouvelleVenteCommand()
    {
        // Stops here when EnsureOpen returns false, so a new sale is only opened once a cash
        // session is available.
        if (!SessionViewModel.EnsureOpen()) return;
        PrincipalViewModel.RegionManager.RequestNavigate(
            "TabRegion", "VenteLibreView");
    }
    private IEnumerable<ICommand>? _secondaryCommands;
    /// <summary>
    /// Built on first access and cached. It holds the RefreshCommand assigned in the constructor.
    /// </summary>
    public IEnumerable<ICommand> SecondaryCommands => _secondaryCommands
        ??= new ICommand[]
        {
            RefreshCommand
        };
    // ------ Actions ------
    private async Task ConsultEntityAction(SortieVenteLibreJournalEntity entity)
    {
        if (entity == null) return;
        // 1) Charger les lignes de sortie (filtrées par la vente courante)
        _ligneSortieViewModel.RefreshPredicate = l => l.SortieId == entity.Id;
        _ligneSortieViewModel.RefreshCommand.Execute();
        // Assigned after the reload starts. The entity's setter subscribes to the line collection,
        // so it picks up the lines as they arrive.
        entity.LigneSortieViewModel = _ligneSortieViewModel;
        // 2) Charger les services (montants saisis par le pharmacien)
        entity.LigneServices = await _ligneServiceRepository.GetAllAsync(
            l => l.SortieVenteLibreSetId == entity.Id) ?? new List<LigneServiceVenteLibreSet>();
        entity.TotalServices = entity.LigneServices.Sum(l => l.Total);
        // 3) Charger les préparations (montants saisis par le pharmacien)
        var lignesPrep = await _lignePreparationRepository.GetOffsetPaginatedResultsAsync(
            l => l.SortieVenteLibreSetId == entity.Id, "", 0, 1,
            [
                nameof(LignePreparationVenteSet.Preparation),
                $"{nameof(LignePreparationVenteSet.Preparation)}.{nameof(Preparation.LigneSortieSets)}",
                $"{nameof(LignePreparationVenteSet.Preparation)}.{nameof(Preparation.LigneSortieSets)}.{nameof(LigneSortieSet.LigneEntreesSet)}",
                $"{nameof(LignePreparationVenteSet.Preparation)}.{nameof(Preparation.LigneSortieSets)}.{nameof(LigneSortieSet.LigneEntreesSet)}.{nameof(LigneEntreeSet.Produit)}",
                $"{nameof(LignePreparationVenteSet.Preparation)}.{nameof(Preparation.LigneServices)}"
            ]);
        // A null result becomes an empty list, so TotalPreparations sums to 0.
        entity.LignesPreparation = lignesPrep?.ToList() ?? [];
        entity.TotalPreparations = entity.LignesPreparation.Sum(l => l.Montant);
        // 4) Détecter si une facture existe déjà pour cette vente
        entity.HasFacture = await _factureRepo.ExisteDejaAsync(entity.Id);
        // Set last so that the view receives an entity whose lines, totals and invoice flag are
        // already filled.
        DisplayedEntity = entity;
    }
    private static async Task AppCommandAction()
    {
        // Navigation is marshalled to the UI thread because the static command can be run from any
        // context.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "JournalVentesView");
        });
        if (PrincipalViewModel.SessionCaisse == null)
        {
            MessageBox.Show("Aucune session caisse n'est encore ouverte");
        }
    }
}

/// <summary>
/// A journal row built by the projector and, once opened, the holder of that sale's detail. Only
/// the return figures and HasFacture raise change notifications; the other properties are fixed
/// after loading.
/// </summary>
internal class SortieVenteLibreJournalEntity : BindableBase, IPKable<int>
{
    private LigneSortieViewModel<LigneSortieSet>? _ligneSortieViewModel;
    private bool _hasRetours;
    private decimal _totalRetours;
    private bool _hasFacture;
    public int Id { get; set; }
    public int? ClientSetId { get; set; }
    public string? Client { get; set; }
    public string? Employe { get; set; }
    public DateTime Date { get; set; }
    public decimal TotalRemise { get; set; }
    public decimal TotalSortie { get; set; }
    public decimal TotalMarge { get; set; }
    public string? Caisse { get; set; }
    public string? Session { get; set; }
    /// <summary>Montant net de la vente.</summary>
    public decimal TotalNet { get; internal set; }
    public string? CreeParAffichage { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? ModifieParAffichage { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public LigneSortieViewModel<LigneSortieSet>? LigneSortieViewModel
    {
        get => _ligneSortieViewModel;
        internal set
        {
            // Unsubscribes from the previous line model first. Without this, the old collection
            // would keep calling RefreshRetourStats on this entity.
            if (_ligneSortieViewModel is not null)
                _ligneSortieViewModel.ProjectedEntities.CollectionChanged -= OnProjectedEntitiesChanged;
            _ligneSortieViewModel = value;
            RaisePropertyChanged();
            if (value is null) return;
            // Builds a filtered view over the same collection that shows only return lines, so it
            // follows later loads without being rebuilt.
            var retoursSource = new System.Windows.Data.CollectionViewSource { Source = value.ProjectedEntities };
            retoursSource.Filter += (_, e) =>
                e.Accepted = e.Item is LigneSortieSet l && l.IsRetour;
            RetoursView = retoursSource.View;
            value.ProjectedEntities.CollectionChanged += OnProjectedEntitiesChanged;
            RaisePropertyChanged(nameof(RetoursView));
            RefreshRetourStats();
        }
    }
    private void OnProjectedEntitiesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => Application.Current?.Dispatcher.InvokeAsync(RefreshRetourStats);
    private void RefreshRetourStats()
    {
        if (_ligneSortieViewModel?.ProjectedEntities == null) return;
        // Return lines carry negative totals. For example, return lines of -12.50 and -7.50 give
        // HasRetours true and TotalRetours 20.00.
        var retours = _ligneSortieViewModel.ProjectedEntities.OfType<LigneSortieSet>().Where(l => l.IsRetour).ToList();
        HasRetours = retours.Count > 0;
        TotalRetours = retours.Sum(l => Math.Abs(l.TotalVente));
    }
    /// <summary>Vue filtrée des lignes de retour, mise à jour en temps réel.</summary>
    public System.ComponentModel.ICollectionView? RetoursView { get; private set; }
    /// <summary>True si la vente contient au moins une ligne de retour.</summary>
    public bool HasRetours
    {
        get => _hasRetours;
        private set => SetProperty(ref _hasRetours, value);
    }
    /// <summary>Total en valeur absolue des retours (positif pour l'affichage).</summary>
    public decimal TotalRetours
    {
        get => _totalRetours;
        private set => SetProperty(ref _totalRetours, value);
    }
    /// <summary>Lignes de services de la vente (chargées à la demande).</summary>
    public IList<LigneServiceVenteLibreSet> LigneServices { get; set; } = [];
    /// <summary>Total des services (somme des montants saisis).</summary>
    public decimal TotalServices { get; set; }
    /// <summary>Lignes de préparations liées à cette vente (chargées à la demande).</summary>
    public IList<LignePreparationVenteSet> LignesPreparation { get; set; } = [];
    /// <summary>Total des préparations (somme des montants saisis).</summary>
    public decimal TotalPreparations { get; set; }
    /// <summary>True si une facture existe déjà pour cette vente.</summary>
    public bool HasFacture
    {
        get => _hasFacture;
        set => SetProperty(ref _hasFacture, value);
    }
}

/// <summary>
/// Supplies six fixed search fields. "Date" appears twice, once with &gt;= and once with &lt;=, so
/// a date range can be entered. The last two fields reach through the sale's lines to the barcode
/// and the product name.
/// </summary>
public class VenteLibreFixedCriterionDefinitionsFactory : DalvoNo.Core.Searching.FixedCriterionDefinitionsFactory<SortieVenteLibreSet>
{
    public override List<DalvoNo.Core.Searching.FixedCriterionDefinition> GetFixedCriterionDefinitions()
        =>
        [
            new DalvoNo.Core.Searching.FixedCriterionDefinition("ClientSet.Nom")
            {
                InitialOperator = DalvoNo.Core.Searching.SearchOperator.Contains
            },
            new DalvoNo.Core.Searching.FixedCriterionDefinition("ClientSet.Prenom")
            {
                InitialOperator = DalvoNo.Core.Searching.SearchOperator.Contains
            },
            new DalvoNo.Core.Searching.FixedCriterionDefinition("Date")
            {
                InitialOperator = DalvoNo.Core.Searching.SearchOperator.GreaterThanOrEqual
            },
            new DalvoNo.Core.Searching.FixedCriterionDefinition("Date")
            {
                InitialOperator = DalvoNo.Core.Searching.SearchOperator.LessThanOrEqual
            },
            new DalvoNo.Core.Searching.FixedCriterionDefinition("LigneSortieSets.LigneEntreesSet.CodeBarre")
            {
                InitialOperator = DalvoNo.Core.Searching.SearchOperator.Contains
            },
            new DalvoNo.Core.Searching.FixedCriterionDefinition("LigneSortieSets.LigneEntreesSet.Produit.NomCommercial")
            {
                InitialOperator = DalvoNo.Core.Searching.SearchOperator.Contains
            }
        ];
}
