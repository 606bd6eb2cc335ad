/*
 * Lists supplier entries flagged as financial discounts in a journal tab, lets the user create,
 * edit, delete or refresh them, and provides a repository that queries them. The view model limits
 * both refresh and search to flagged entries. It sets RefreshPredicate and injects the same
 * predicate into the search whenever no predicate has been injected, checking again each time the
 * search generates a predicate. Editing and deleting first call
 * ActionsClotureEntree.RefuserSiClotureeAsync and stop when it returns true. Editing then
 * navigates TabRegion to RemiseFinanciereView with an Id parameter, while "Nouvelle remise"
 * navigates there without one. The repository opens a new context for each call and returns
 * untracked entities.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Modularity;
using Prism.Regions;
using DalvoNo.Core;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.Fiche;
using DalvoNo.Modules.Stock.RetourProduits;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalvoNo.Modules.Stock.RemisesFinancieres;

public partial class RemiseFinanciereJournalView : TabItem
{
    public RemiseFinanciereJournalView() => InitializeComponent();
}

[SecureResource("RemiseFinanciereJournal")]
public class RemiseFinanciereJournalViewModel : EntityViewModel<EntreeFournisseurSet>, IViewModelHeader
{
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/RemiseFinanciereSidebar1.png";

    public string Title => "Remises Financières";

    public ICommand? PrimaryCommand { get; }
    public IEnumerable<ICommand>? SecondaryCommands { get; }

    public DelegateCommand<EntreeFournisseurSet> DisplayEntity { get; }

    /// <summary>
    /// Ne montre que les remises financières
    /// </summary>
    private static readonly Expression<Func<EntreeFournisseurSet, bool>> _onlyRemisesFinancieres =
        ef => ef.IsRemiseFinanciere;

    public RemiseFinanciereJournalViewModel(RemiseFinanciereRepository repository,
        SearchViewModel<EntreeFournisseurSet> searchViewModel)
        : base(repository, e => e.Id, searchViewModel: searchViewModel)
    {
        DisplayEntity = new DelegateCommand<EntreeFournisseurSet>(DisplayEntityAsync);
        Includs = new[] { nameof(EntreeFournisseurSet.Fournisseur) };
        // « Actualiser » ne liste, lui aussi, que les remises financières.
        RefreshPredicate = _onlyRemisesFinancieres;
        // This navigation passes no NavigationParameters, which is the only thing that separates
        // creating a discount from the edit path in the static ModifierActionAsync.
        PrimaryCommand = new AppCommand(async () =>
            await Application.Current.Dispatcher.InvokeAsync(() =>
                PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", nameof(RemiseFinanciereView))))
        {
            Caption = "Nouvelle remise",
        };
        // The lambda passes its argument, so this resolves to the static overload taking
        // IPKable<int>, not the parameterless one.
        UpdateCommand = new AppCommand<IPKable<int>>(async e => await ModifierActionAsync(e)) { Caption = "Modifier" };
        SecondaryCommands = new ICommand[]
        {
            UpdateCommand,
            new AppCommand<IPKable<int>>(SupprimerAsync) { Caption = "Supprimer" },
            RefreshCommand,
        };
        // The filter is applied once straight away and then again after every generated predicate,
        // so a search that clears its injected predicate gets the discount restriction back.
        if (SearchViewModel != null)
        {
            OnSearchInitialCompleted(this, EventArgs.Empty);
            SearchViewModel.LinqPredicateGenerated += OnSearchInitialCompleted;
        }
    }

    public static AppCommand AppCommand { get; } =
        new(
        async () =>
        {
            await Application.Current.Dispatcher.InvokeAsync(() => PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", nameof(RemiseFinanciereJournalView)));
        })
        {
            Caption = "Remises financières",
            Icon1Path = "pack://application:,,,/Ressources/Icons/RemiseFinanciereSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/RemiseFinanciereSidebar2.png",
            ToolTip = "Ouvre le journal des remises financières fournisseurs"
        };

    /// <summary>
    /// The predicate is set only when InjectedAndPredicate is null, so a predicate injected
    /// elsewhere is kept rather than overwritten.
    /// </summary>
    private void OnSearchInitialCompleted(object? s, EventArgs e)
    {
        if (SearchViewModel!.InjectedAndPredicate is null)
            SearchViewModel!.InjectedAndPredicate = _onlyRemisesFinancieres;
    }

    /// <summary>
    /// A null selection, or an entry that the closure check refuses, returns before DeleteCommand
    /// runs. Otherwise DeleteCommand receives the same IPKable&lt;int&gt; through the ICommand
    /// interface.
    /// </summary>
    private async void SupprimerAsync(IPKable<int>? e)
    {
        if (e is null ||
            await ActionsClotureEntree.RefuserSiClotureeAsync(e.Id)) return;
        ((ICommand)DeleteCommand).Execute(e);
    }

    private Task ModifierActionAsync()
    {
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            RefreshCommand?.Execute();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null record leaves DisplayedEntity unchanged. Otherwise the entry is reloaded by Id
    /// through FicheEntreeRepository instead of reusing the grid row.
    /// </summary>
    private async void DisplayEntityAsync(EntreeFournisseurSet? record)
    {
        if (record is // Chargement lourd des infos de l'entrée, multiples lignes d'entrée et toutes leurs infos taxes / diplures etc
            not null)
            DisplayedEntity =
            await new FicheEntreeRepository().ChargerAsync(record.Id);
    }

    /// <summary>
    /// Entries in a closed period are never opened for editing.
    /// </summary>
    private static async Task ModifierActionAsync(IPKable<int>? remise)
    {
        if (remise == null) return;
        if (await ActionsClotureEntree.RefuserSiClotureeAsync(remise.Id)) return;
        // The key "Id" carries the entry to edit, and RemiseFinanciereView receives it on
        // navigation.
        var p = new NavigationParameters { { "Id", remise.Id } };
        // RequestNavigate is invoked through the application dispatcher so that it runs on the UI
        // thread.
        await Application.Current.Dispatcher.InvokeAsync(
        () => PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", nameof(RemiseFinanciereView), p));
    }
}

/// <summary>Repository du journal des remises financières : les factures (EntreeFournisseurSet) dont
/// IsRemiseFinanciere = true.</summary>
public class RemiseFinanciereRepository : Repository<EntreeFournisseurSet>
{
    /// <summary>
    /// Each query method below calls this factory for a new context and disposes it with using, so
    /// no context outlives a single call.
    /// </summary>
    public RemiseFinanciereRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory: dbContextFactory)
    {
    }

    /// <summary>Remises de la période [from;to] (sur DateEntree), éventuellement filtrées sur le fournisseur.</summary>
    public async Task<IList<EntreeFournisseurSet>> GetRemisesAsync(DateTime from, DateTime to, Guid? fournisseurId = null)
    {
        using var context = _dbContextFactory();
        // to est inclus jusqu'à la fin de journée.
        var toExclusive = to.Date.AddDays(1);
        // A null fournisseurId makes the supplier clause true for every row. Sorting newest first
        // and then by Id gives entries with the same DateEntree a fixed order.
        return await context.Set<EntreeFournisseurSet>()
            .Include(e => e.Fournisseur)
            .Include(e => e.CreatedByEmploye)
            .Include(e => e.LastModifiedByEmploye)
            .AsNoTracking()
            .Where(e => e.IsRemiseFinanciere && e.DateEntree >= from && e.DateEntree < toExclusive
                        && (fournisseurId == null || e.FournisseurId == fournisseurId.Value))
            .OrderByDescending(e => e.DateEntree)
            .ThenBy(e => e.Id)
            .ToListAsync();
    }

    /// <summary>
    /// This returns null when no entry has this Id. Unlike GetRemisesAsync, it does not test
    /// IsRemiseFinanciere and includes only Fournisseur.
    /// </summary>
    public async Task<EntreeFournisseurSet?> GetByIdWithFournisseurAsync(int id)
    {
        using var context = _dbContextFactory();
        return await context.Set<EntreeFournisseurSet>()
            .Include(e => e.Fournisseur)
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == id);
    }
}
