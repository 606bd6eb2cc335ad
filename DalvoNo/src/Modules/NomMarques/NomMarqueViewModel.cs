/*
 * Backs the brand-name screen: the base entity view model lists NomMarque rows, and consulting a
 * row shows that entity in detail. The constructor sets the projection to NomMarqueDto and wires
 * the consult command. It then starts the manufacturer load and the list refresh without awaiting
 * either. Consulting reloads the entity by Id and attaches its Fabricant from the in-memory
 * manufacturer list, so that list must already be filled for the link to be set. A static
 * AppCommand opens the view in the tab region.
 */
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Principal;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.NomMarques;

[SecureResource("NomMarque")]
public class NomMarqueViewModel : EntityViewModel<NomMarque>, INavigationAware, IViewModelHeader
{
    private readonly DalvoNo.Core.DataAccess.Repository<Fabricant> _fabricantRepository;

    public NomMarqueViewModel(DalvoNo.Core.DataAccess.Repository<NomMarque> repository,
        DalvoNo.Core.Searching.SearchViewModel<NomMarque> searchViewModel,
        DalvoNo.Core.DataAccess.Repository<Fabricant> fabricantRepository)
        : base(repository, n => n.Id, searchViewModel: searchViewModel)
    {
        _fabricantRepository = fabricantRepository;
        // The projection does not carry the Fabricant navigation, so it is reattached when a row
        // is consulted.
        CurrentProjector = n => new NomMarqueDto
        {
            Id = n.Id, Nom = n.Nom, FabricantId = n.FabricantId, EstPrinceps = n.EstPrinceps, Description = n.Description
        };
        DisplayEntity = new Prism.Commands.DelegateCommand<NomMarqueDto>(OnConsultEntity);
        // Not awaited: Fabricants stays empty until the repository call completes, and an entity
        // consulted before then gets a null Fabricant.
        _ = LoadFabricantsAsync();
        RefreshCommand.Execute();
    }

    public string IconParentCommand => AppCommand.Icon1Path;

    public string Title => "Noms de marque";

    public ICommand? PrimaryCommand => null;

    public IEnumerable<ICommand>? SecondaryCommands { get; set; }
    public ObservableCollection<Fabricant> Fabricants { get; }= [];

    private async Task LoadFabricantsAsync()
    {
        List<Fabricant> list = await _fabricantRepository.GetAllAsync();
        // Fabricants is an ObservableCollection, so it is cleared and refilled through the
        // application dispatcher, sorted by Nom.
        System.Windows.Application.Current.Dispatcher.Invoke(delegate
        {
            Fabricants.Clear();
            foreach (Fabricant item in from x in list
                                       orderby x.Nom
                                       select x)
            {
                Fabricants.Add(item);
            }
        });
    }

    private async Task ConsultEntityAction(NomMarqueDto? dto)
    {
        if (dto == null)
        {
            return;
        }

        NomMarque nomMarque = await _repository.GetFirstOrDefaultAsync(n => n.Id == dto.Id);
        if (nomMarque != null)
        {
            if (nomMarque.FabricantId.HasValue)
            {
                // Resolved from the cached list, not by a query; an Id missing from the list
                // leaves Fabricant null.
                nomMarque.Fabricant = Fabricants.FirstOrDefault((Fabricant f) => f.Id == nomMarque.FabricantId.Value);
            }
        }
        // Assigned even when no entity matches the Id, in which case the displayed entity becomes
        // null.
        base.DisplayedEntity = nomMarque;
    }

    /// <summary>
    /// The DelegateCommand takes a void action, so this async void wrapper starts the consult
    /// without the command awaiting it.
    /// </summary>
    private async void OnConsultEntity(NomMarqueDto dto)
    {
        await ConsultEntityAction(dto);
    }

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
    }

    #region AppCommand

    /// <summary>
    /// Static, so one command instance is shared by every NomMarqueViewModel, and IconParentCommand
    /// reads its first icon.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new AppCommand(async ()=> await AppCommandAction())
    {
        Caption = "Noms de marque",
        Icon1Path = "pack://application:,,,/Ressources/Icons/NomMarqueSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/NomMarqueSidebar2.png",
        ToolTip = "Ouvre la liste des noms de marque commerciaux"
    };

    private static async Task AppCommandAction()
    {
        // Navigation runs on the UI thread and asks the region named TabRegion for the view
        // registered under the NomMarqueView type name.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(NomMarqueView)));
    }

    #endregion
}
