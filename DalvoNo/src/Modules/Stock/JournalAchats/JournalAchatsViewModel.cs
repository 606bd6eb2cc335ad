/*
 * Drives the purchase journal tab: it pages through supplier entries and supplier credit notes,
 * projects each one into a JournalAchatRow, and computes counts and HT/TTC/net totals per category
 * over the whole filtered set. The purchase predicate is used as the refresh predicate. It is also
 * injected into the search each time the search leaves its injected predicate empty. Each page
 * load runs the base load, then the totals query with the same predicate, and on page 0 it also
 * reads the EnTeteDiscordant list from ControleEnTetesEntrees. Row commands either load the entry
 * into DisplayedEntity or navigate to the matching edit view in "TabRegion".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Stock.Fiche;
using DalvoNo.Core.Searching;

namespace DalvoNo.Modules.Stock.JournalAchats;

/// <summary>
/// Journal des achats : vue unifiée des entrées fournisseurs, des remises
/// financières et des avoirs fournisseurs, avec les totaux Entrées / Avoirs /
/// Remises financières / Solde net calculés sur le jeu filtré.
/// </summary>
[SecureResource("JournalAchats")]
public class JournalAchatsViewModel : EntityJournal<EntreeSet>, INavigationAware
{
    private readonly JournalAchatsRepository _journalRepository;
    /// <summary>
    /// The totals query and the header check each open their own context from this factory and
    /// dispose it when done.
    /// </summary>
    private readonly Func<DbContext> _dbContextFactory;
    private readonly ISecurityService _security;

    public DelegateCommand<JournalAchatRow> DisplayEntity { get; }

    public DelegateCommand<JournalAchatRow> OuvrirPieceCommand { get; }

    public DelegateCommand<EnTeteDiscordant> OuvrirEnTeteDiscordantCommand { get; }

    // Prédicat « achats » : entrées fournisseurs et avoirs fournisseurs.
    // Posé comme InjectedAndPredicate de la recherche lorsqu'aucun n'est défini.
    private static readonly Expression<Func<EntreeSet, bool>> AchatPredicate =
        e => e is EntreeFournisseurSet || e is EntreeAvoirSet;

    /// <summary>
    /// The navigation goes through the application dispatcher, so RequestNavigate runs on the UI
    /// thread.
    /// </summary>
    public static AppCommand AppCommand { get; } = new AppCommand(async () =>
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "JournalAchatsView"));
    })
    {
        Caption = "Journal des achats",
        Icon1Path = "pack://application:,,,/Ressources/Icons/JournalAchatsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/JournalAchatsSidebar2.png",
        ToolTip = "Ouvre la vue unifiée des entrées, remises financières et avoirs fournisseurs"
    };

    // Totaux alimentés par les lignes filtrées. La page affichée n'est qu'un
    // bornage d'affichage ; les totaux sont calculés sur le même prédicat que
    // la liste.
    private IReadOnlyList<EnTeteDiscordant> _enTetesDiscordants = [];
    /// <summary>
    /// Per-category counts, written only by RecomputeTotalsAsync.
    /// </summary>
    private int _entreesCount, _avoirsCount, _remisesCount;
    /// <summary>
    /// The three net fields feed SoldeNet.
    /// </summary>
    private decimal _entreesHt, _entreesTtc, _entreesNet;
    private decimal _avoirsHt, _avoirsTtc, _avoirsNet;
    private decimal _remisesHt, _remisesTtc, _remisesNet;

    public JournalAchatsViewModel(Repository<EntreeSet> repository,
        JournalAchatsRepository journalRepository,
        Func<DbContext> dbContextFactory,
        ISecurityService security,
        SearchViewModel<EntreeSet> searchViewModel)
        : base(repository, e => e.Id, null, isEditable: false, searchViewModel: searchViewModel)
    {
        _journalRepository = journalRepository;
        _dbContextFactory = dbContextFactory;
        _security = security;
        // Category selects the view in OuvrirPiece, and TypeDocument is the displayed label. Any
        // entry that is not an avoir is cast to EntreeFournisseurSet, which matches
        // AchatPredicate; with IsRemiseFinanciere set, it becomes "RemiseFinanciere". A missing
        // creator or modifier is shown as "Admin", and "Nom Prenom" is trimmed, so an empty Prenom
        // leaves no trailing space.
        CurrentProjector = e => new JournalAchatRow
        {
            Id = e.Id,
            Category = e is EntreeAvoirSet ? "Avoir" : ((EntreeFournisseurSet)e).IsRemiseFinanciere ? "RemiseFinanciere" : "Entree",
            TypeDocument = e is EntreeAvoirSet ? "Avoir" : ((EntreeFournisseurSet)e).IsRemiseFinanciere ? "Remise financière" : "Entrée",
            DateEntree = e.DateEntree,
            Numero = e is EntreeAvoirSet ? ((EntreeAvoirSet)e).Numero : ((EntreeFournisseurSet)e).Numero,
            NomFournisseur = e is EntreeAvoirSet ? ((EntreeAvoirSet)e).Fournisseur.Nom : ((EntreeFournisseurSet)e).Fournisseur.Nom,
            Employe = e.CreatedByEmploye == null ? "Admin" : (e.CreatedByEmploye.Nom + " " + e.CreatedByEmploye.Prenom).Trim(),
            CreatedAt = e.CreatedAt,
            ModifieParAffichage = e.LastModifiedByEmploye == null ? "Admin" : (e.LastModifiedByEmploye.Nom + " " + e.LastModifiedByEmploye.Prenom).Trim(),
            LastModifiedAt = e.LastModifiedAt,
            TotalHt = e.TotalHt,
            TotalTtc = e.TotalTtc,
            TotalRemise = e.TotalRemise,
            TotalNet = e.TotalNet,
            DateCloture = e.DateCloture,
        };
        DisplayEntity = new DelegateCommand<JournalAchatRow>(ConsulterLigne);
        OuvrirPieceCommand = new DelegateCommand<JournalAchatRow>(OuvrirPiece);
        OuvrirEnTeteDiscordantCommand = new DelegateCommand<EnTeteDiscordant>(OuvrirEnTeteDiscordant);
        // L'ouverture et « Actualiser » ne listent, eux aussi, que les achats.
        RefreshPredicate = AchatPredicate;
        // The injected predicate is set now and again after each generated predicate, so clearing
        // it in the search never widens the list beyond purchases.
        if (SearchViewModel != null)
        {
            AssurerPredicatAchats(this, EventArgs.Empty);
            SearchViewModel.LinqPredicateGenerated += AssurerPredicatAchats;
        }
    }

    private async Task ConsultRowAsync(JournalAchatRow row)
    {
        if (row is null) return;

        // A new FicheEntreeRepository is created for each consultation, and the loaded entry
        // replaces DisplayedEntity.
        DisplayedEntity = await new FicheEntreeRepository().ChargerAsync(row.Id);
    }

    /// <summary>
    /// async void fits the DelegateCommand action signature; the work is done in ConsultRowAsync.
    /// </summary>
    private async void ConsulterLigne(JournalAchatRow row)
    {
        await ConsultRowAsync(row);
    }

    private static void OuvrirPiece(JournalAchatRow row)
    {
        // A null row or an Id of 0 opens nothing.
        if (row is null || row.Id == 0) return;

        // Maps the projected Category to its edit view; an unknown category gives null, and the
        // method returns without navigating.
        string viewName = row.Category switch
        {
            "Entree" => "EntreeFournisseurView",
            "RemiseFinanciere" => "RemiseFinanciereView",
            "Avoir" => "AvoirView",
            _ => null
        };
        if (viewName == null) return;

        // The target view receives the entry's Id under the key "Id".
        var p = new NavigationParameters { { "Id", row.Id } };
        Application.Current.Dispatcher.Invoke(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", viewName, p));
    }

    private static void OuvrirEnTeteDiscordant(EnTeteDiscordant entree)
    {
        // Discordant headers always open in EntreeFournisseurView.
        if (entree == null) return;

        var p = new NavigationParameters { { "Id", entree.Id } };
        Application.Current.Dispatcher.Invoke(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "EntreeFournisseurView", p));
    }

    private void AssurerPredicatAchats(object s, EventArgs e)
    {
        // It only fills an empty slot, so a predicate injected by other code is kept.
        if (SearchViewModel.InjectedAndPredicate == null)
            SearchViewModel.InjectedAndPredicate = AchatPredicate;
    }

    public IReadOnlyList<EnTeteDiscordant> EnTetesDiscordants
    {
        get => _enTetesDiscordants;
        private set
        {
            // The dependent properties are raised only when the list reference actually changes.
            if (!SetProperty(ref _enTetesDiscordants, value)) return;
            RaisePropertyChanged(nameof(AEnTetesDiscordants));
            RaisePropertyChanged(nameof(TitreEnTetesDiscordants));
        }
    }

    public bool AEnTetesDiscordants => _enTetesDiscordants.Count > 0;
    public string TitreEnTetesDiscordants => ControleEnTetesEntrees.Titre(_enTetesDiscordants.Count);

    private async Task ActualiserEnTetesDiscordantsAsync()
    {
        // The list is read on the calling thread, then assigned through the dispatcher so change
        // notifications are raised on the UI thread; any failure is swallowed and leaves the
        // previous list shown.
        try
        {
            using var ctx = _dbContextFactory();
            var entrees = await ControleEnTetesEntrees.LireAsync(ctx);
            Application.Current.Dispatcher.Invoke(() => EnTetesDiscordants = entrees);
        }
        catch
        {
        }
    }

    public int EntreesCount
    {
        get => _entreesCount;
        private set => SetProperty(ref _entreesCount, value);
    }

    public int AvoirsCount
    {
        get => _avoirsCount;
        private set => SetProperty(ref _avoirsCount, value);
    }

    public int RemisesCount
    {
        get => _remisesCount;
        private set => SetProperty(ref _remisesCount, value);
    }

    public decimal EntreesHt
    {
        get => _entreesHt;
        private set => SetProperty(ref _entreesHt, value);
    }

    public decimal EntreesTtc
    {
        get => _entreesTtc;
        private set => SetProperty(ref _entreesTtc, value);
    }

    public decimal EntreesNet
    {
        get => _entreesNet;
        private set
        {
            SetProperty(ref _entreesNet, value);
            RaisePropertyChanged(nameof(SoldeNet));
        }
    }

    public decimal AvoirsHt
    {
        get => _avoirsHt;
        private set => SetProperty(ref _avoirsHt, value);
    }

    public decimal AvoirsTtc
    {
        get => _avoirsTtc;
        private set => SetProperty(ref _avoirsTtc, value);
    }

    public decimal AvoirsNet
    {
        get => _avoirsNet;
        private set
        {
            SetProperty(ref _avoirsNet, value);
            RaisePropertyChanged(nameof(SoldeNet));
        }
    }

    public decimal RemisesHt
    {
        get => _remisesHt;
        private set => SetProperty(ref _remisesHt, value);
    }

    public decimal RemisesTtc
    {
        get => _remisesTtc;
        private set => SetProperty(ref _remisesTtc, value);
    }

    public decimal RemisesNet
    {
        get => _remisesNet;
        private set
        {
            SetProperty(ref _remisesNet, value);
            RaisePropertyChanged(nameof(SoldeNet));
        }
    }

    /// <summary>
    /// The balance has no field; each of the three net setters raises it. Example: entries 1000,
    /// credit notes 150 and discounts 50 give 800. Credit note and discount nets are stored as
    /// absolute values, so they are always subtracted, whatever sign the database sums carry.
    /// </summary>
    public decimal SoldeNet => EntreesNet - AvoirsNet - RemisesNet;

    /// <summary>
    /// Recalcule entrées / avoirs / remises financières / solde sur la totalité
    /// du jeu filtré. Cette requête est distincte du chargement de la page.
    /// </summary>
    private async Task RecomputeTotalsAsync(Expression<Func<EntreeSet, bool>> predicate)
    {
        try
        {
            using var ctx = _dbContextFactory();
            var t = await _journalRepository.CalculerTotauxAsync(predicate, ctx);

            // When the discount columns are hidden, the discount count and totals are forced to
            // zero, so SoldeNet becomes entries minus credit notes.
            bool voirRemises = RemiseFinanciereTypeToTvaRateMapping.VoirColonnesRemises;

            // A category with no rows comes back null and is shown as zero.
            EntreesCount = t.entree?.Count ?? 0;
            EntreesHt = t.entree?.Ht ?? 0m;
            EntreesTtc = t.entree?.Ttc ?? 0m;
            EntreesNet = t.entree?.Net ?? 0m;

            AvoirsCount = t.avoir?.Count ?? 0;
            AvoirsHt = Math.Abs(t.avoir?.Ht ?? 0m);
            AvoirsTtc = Math.Abs(t.avoir?.Ttc ?? 0m);
            AvoirsNet = Math.Abs(t.avoir?.Net ?? 0m);

            RemisesCount = voirRemises ? t.remise?.Count ?? 0 : 0;
            RemisesHt = voirRemises ? Math.Abs(t.remise?.Ht ?? 0m) : 0m;
            RemisesTtc = voirRemises ? Math.Abs(t.remise?.Ttc ?? 0m) : 0m;
            RemisesNet = voirRemises ? Math.Abs(t.remise?.Net ?? 0m) : 0m;
        }
        catch (Exception ex)
        {
            // Failures only reach the debug output, and the totals from the previous load stay
            // displayed.
            Debug.WriteLine($"[JournalAchats.Totaux] {ex.Message}");
        }
    }

    protected override async Task LoadPagePKables<TResult>(
        Expression<Func<EntreeSet, TResult>> selector,
        int pageIndex,
        Expression<Func<EntreeSet, bool>> predicate,
        List<object> parameters = null,
        string searchOrder = "",
        params string[] includs)
    {
        // The page is loaded first; the totals then use the same predicate but cover the whole
        // filtered set, not just the displayed page.
        await base.LoadPagePKables(selector, pageIndex, predicate, parameters, searchOrder, includs);

        await RecomputeTotalsAsync(predicate);

        // The header check runs only when page 0 is loaded, not when moving to later pages.
        if (pageIndex == 0)
            await ActualiserEnTetesDiscordantsAsync();
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Every navigation to this view reloads the list.
        RefreshCommand.Execute();
    }

    /// <summary>
    /// Returning false tells Prism not to reuse this instance as the navigation target.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => false;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }
}
