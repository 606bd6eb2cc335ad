/*
 * Drives the DCI interactions tab. The base entity view model loads interactions through the
 * repository and projects each one into a DCIInteractionDto. This class then fills in the two DCI
 * names from a separately loaded DCI list sorted by name. Names are set again whenever the
 * projected collection changes and once more when the DCI list arrives, so rows show "#id" in the
 * meantime. Opening a row reloads the full interaction and attaches both DCI references from the
 * same list before setting DisplayedEntity. A static sidebar command navigates the tab region to
 * this view.
 */
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Models.SyncMirror;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Produits.DCIInteractions;

[SecureResource("DCIInteraction")]
public class DCIInteractionViewModel : EntityViewModel<DCIInteraction>, INavigationAware, IViewModelHeader
{
    private readonly Repository<DCI> _dciRepository;

    public ObservableCollection<DCI> DCIs { get; }
    public System.Collections.Generic.IEnumerable<InteractionSeverity> SeverityValues { get; }
    public System.Collections.Generic.IEnumerable<ContexteInteraction> ContexteValues { get; }

    public DCIInteractionViewModel(Repository<DCIInteraction> repository,
        DalvoNo.Core.Searching.SearchViewModel<DCIInteraction> searchViewModel, Repository<DCI> dciRepository)
        : base(repository, i => i.Id, searchViewModel: searchViewModel)
    {
        _dciRepository = dciRepository;
        DCIs = [];
        SeverityValues = Enum.GetValues<InteractionSeverity>();
        ContexteValues = Enum.GetValues<ContexteInteraction>();
        // The projection leaves DCIANom and DCIBNom empty, and HydrateDciNames sets them from the
        // DCIs list.
        CurrentProjector = i => new DCIInteractionDto
        {
            Id = i.Id, DCIAId = i.DCIAId, DCIBId = i.DCIBId, Severity = i.Severity, Description = i.Description,
            Mecanisme = i.Mecanisme, ConsequenceClinique = i.ConsequenceClinique, ConduiteATenir = i.ConduiteATenir,
            Alternative = i.Alternative, Contexte = i.Contexte, DelaiRespectMin = i.DelaiRespectMin,
            SourceEnrichissement = i.SourceEnrichissement
        };
        DisplayEntity = new Prism.Commands.DelegateCommand<DCIInteractionDto>(ConsultEntity);
        // The handler is subscribed before RefreshCommand runs, so the rows from the first load
        // also get their names.
        ProjectedEntities.CollectionChanged += OnProjectedEntitiesChanged;
        // This call is not awaited, so the DCI load runs alongside the first refresh. If the rows
        // arrive first, they show "#id" until LoadDCIsAsync hydrates them again.
        _ = LoadDCIsAsync();
        RefreshCommand.Execute();
    }

    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Interactions DCI",
        Icon1Path = "pack://application:,,,/Ressources/Icons/DCIInteractionsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/DCIInteractionsSidebar2.png",
        ToolTip = "Ouvre la liste des interactions médicamenteuses entre DCI"
    };

    /// <summary>
    /// Renseigne le nom des DCI dans chaque DTO projeté ; « #id » quand la DCI
    /// n'est pas (encore) chargée.
    /// </summary>
    private void HydrateDciNames()
    {
        foreach (var projected in ProjectedEntities)
        {
            if (projected is not DCIInteractionDto dto) continue;
            // While no DCI is loaded, every row gets the fallback; for example, DCIAId 12 gives
            // "#12".
            if (DCIs.Count == 0)
            {
                dto.DCIANom = $"#{dto.DCIAId}";
                dto.DCIBNom = $"#{dto.DCIBId}";
                continue;
            }
            // Each row does a linear search, and an id missing from the list also falls back to
            // "#id".
            dto.DCIANom = DCIs.FirstOrDefault(d => d.Id == dto.DCIAId)?.Nom ?? $"#{dto.DCIAId}";
            dto.DCIBNom = DCIs.FirstOrDefault(d => d.Id == dto.DCIBId)?.Nom ?? $"#{dto.DCIBId}";
        }
    }

    private async Task LoadDCIsAsync()
    {
        var dcis = await _dciRepository.GetAllAsync();
        // The collection rebuild, hydration and view refresh run through the application
        // dispatcher after the repository await.
        Application.Current.Dispatcher.Invoke(() =>
        {
            DCIs.Clear();
            foreach (var dci in dcis.OrderBy(x => x.Nom))
                DCIs.Add(dci);
            HydrateDciNames();
            // The DTO does not notify its changes; the bound view is refreshed so rows show the names.
            System.Windows.Data.CollectionViewSource.GetDefaultView(ProjectedEntities)?.Refresh();
        });
    }

    private async Task ConsultEntityAction(DCIInteractionDto dto)
    {
        // A null parameter is ignored and leaves DisplayedEntity unchanged.
        if (dto == null) return;
        // The entity is reloaded by Id because the row only holds the DTO.
        var interaction = await _repository.GetFirstOrDefaultAsync(i => i.Id == dto.Id);
        // Hydrate les references de navigation pour l'affichage detail
        if (interaction != null)
        {
            // These references come from the already loaded DCIs list, so they stay null if that
            // list is still empty or lacks the id.
            interaction.DCIA = DCIs.FirstOrDefault(d => d.Id == interaction.DCIAId);
            interaction.DCIB = DCIs.FirstOrDefault(d => d.Id == interaction.DCIBId);
        }
        // This is assigned even when no entity matches, which clears the detail to null.
        DisplayedEntity = interaction;
    }

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Navigation is requested through the dispatcher because it changes the UI.
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "DCIInteractionView");
        });
    }

    /// <summary>
    /// This is an async void adapter between the synchronous DelegateCommand and
    /// ConsultEntityAction.
    /// </summary>
    private async void ConsultEntity(DCIInteractionDto dto)
    {
        await ConsultEntityAction(dto);
    }

    /// <summary>
    /// Any add, remove or reset of the projected rows re-hydrates every row, not only the changed
    /// ones.
    /// </summary>
    private void OnProjectedEntitiesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        HydrateDciNames();
    }

    public string IconParentCommand { get { return AppCommand.Icon1Path; } }
    public string Title => "Interactions DCI";

    public ICommand? PrimaryCommand => null;
    public IEnumerable<ICommand> SecondaryCommands { get; set; }

    /// <summary>
    /// Returning true lets Prism reuse the existing instance on each navigation to this view.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }
    public void OnNavigatedTo(NavigationContext navigationContext) { }
}
