/*
 * Journal of expired-product stock exits: each SortieProduitsPerimesSet is projected into a
 * lighter journal row for the list. Selecting a row shows it, filters the shared line view model
 * to that exit's lines, then loads the full record. From a row the user can reopen it for editing
 * through tab navigation with its Id, or open a preview dialog fed with the row's own values. A
 * new exit opens the same edit tab with no Id.
 */
using Prism.Commands;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Principal;
using Prism.Services.Dialogs;
using System.Windows.Input;

namespace DalvoNo.Modules.Stock.ProduitsPerimes;

[SecureResource("ProduitsPerimes")]
public class JournalProduitsPerimesViewModel : EntityViewModel<SortieProduitsPerimesSet>, IViewModelHeader
{
    /// <summary>
    /// One line view model shared by every consulted row; its filter is replaced on each
    /// consultation.
    /// </summary>
    private readonly LigneSortieViewModel<LigneSortieSet> _ligneSortieViewModel;
    private readonly IDialogService _dialogService;

    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ProduitsCassesSidebar1.png";

    public string Title => "Produits périmés";

    // 'Nouveau' command: navigates to the ProduitsPerimesView tab.
    public ICommand PrimaryCommand =>
        new AppCommand(NouveauCommand_)
        {
            Caption = "Nouveau",
            Icon1Path = "pack://application:,,,/Ressources/Icons/IconPlus.png",
            ToolTip = "Ouvre la saisie d'une nouvelle sortie de produits périmés"
        };

    public ICommand PrintDetailCommand { get; }

    private void NouveauCommand_()
    {
        // Sends no parameters, unlike ModifierAction, which passes an "Id".
        PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ProduitsPerimesView");
    }


    private IEnumerable<ICommand> _secondaryCommands;
    /// <summary>
    /// Built on first read and cached, so the same array holding only RefreshCommand is returned
    /// afterwards.
    /// </summary>
    public IEnumerable<ICommand> SecondaryCommands => _secondaryCommands ?? (_secondaryCommands = new[]
    {
        RefreshCommand
    });

    /// <summary>
    /// The predicate must be set before RefreshCommand runs, or the lines of the previously
    /// consulted exit would be loaded. DisplayedEntity is set at once from the row, while Entity is
    /// filled only after the repository call completes.
    /// </summary>
    private async Task ConsultEntityAction(SortieProduitsPerimesJournalEntity entity)
    {
        if (entity == null) return;
        entity.LigneSortieViewModel = _ligneSortieViewModel;
        DisplayedEntity = entity;

        _ligneSortieViewModel.RefreshPredicate = l => l.SortieId == entity.Id;
        _ligneSortieViewModel.RefreshCommand.Execute();

        Entity = await _repository.GetByIdAsync(entity.Id);
    }

    private void ModifierAction(SortieProduitsPerimesJournalEntity entity)
    {
        // An Id of 0 marks an unsaved row, which has nothing to edit.
        if (entity == null || entity.Id == 0) return;
        NavigationParameters navigationParameters = new() { { "Id", entity.Id } };
        PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ProduitsPerimesView", navigationParameters);
    }

    private void PrintAction(SortieProduitsPerimesJournalEntity entity)
    {
        if (entity == null || entity.Id == 0) return;
        // Date, observation and total come from the journal row itself; only the Id identifies the
        // exit.
        DialogParameters aperçuParameters = new()
            {
                { "sortieId", entity.Id },
                { "date", entity.Date },
                { "observation", entity.Observation },
                { "total", entity.TotalSortie }
            };
        // The callback is null, so the dialog's result is ignored.
        _dialogService.ShowDialog(
            "ProduitsPerimesAperçuDialogView",
            aperçuParameters,
            null);
    }

    public JournalProduitsPerimesViewModel(
        ProduitsPerimesRepository repository,
        LigneSortieViewModel<LigneSortieSet> ligneSortieViewModel,
        IDialogService dialogService,
        DalvoNo.Core.Searching.SearchViewModel<SortieProduitsPerimesSet> searchViewModel)
        : base(repository, e => e.Id, searchViewModel: searchViewModel)
    {
        _ligneSortieViewModel = ligneSortieViewModel;
        _dialogService = dialogService;
        // The creator's name is "Nom Prenom" trimmed, so an empty Prenom leaves no trailing space;
        // with no creator the row shows "Admin".
        CurrentProjector = s => new SortieProduitsPerimesJournalEntity
        {
            Id = s.Id,
            Date = s.Date,
            CreatedAt = s.CreatedAt,
            TotalSortie = s.TotalSortie,
            Observation = s.Observation,
            Employe = s.CreatedByEmploye == null ? "Admin" : (s.CreatedByEmploye.Nom + " " + s.CreatedByEmploye.Prenom).Trim(),
        };
        DisplayEntity = new DelegateCommand<SortieProduitsPerimesJournalEntity>(async e => await ConsultEntityAction(e));
        // The command accepts any IPKable<int>; the "as" cast turns other types into null, which
        // ModifierAction ignores.
        UpdateCommand = new AppCommand<IPKable<int>>(e => ModifierAction(e as SortieProduitsPerimesJournalEntity)) { Caption = "Modifier" };
        PrintDetailCommand = new DelegateCommand<SortieProduitsPerimesJournalEntity>(PrintAction);
    }
}
