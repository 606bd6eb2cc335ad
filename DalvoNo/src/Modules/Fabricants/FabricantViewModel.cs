/*
 * Drives the Fabricant tab. The base EntityViewModel receives the repository, the Id key selector
 * and the search panel. This class adds a projector that turns each Fabricant into a FabricantDto
 * row, and a command that loads the full entity for a chosen row. A static AppCommand navigates
 * the main tab region to FabricantView. The Prism navigation hooks accept instance reuse and do
 * nothing else.
 */
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Principal;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using System;

namespace DalvoNo.Modules.Fabricants
{
    [SecureResource("Fabricant")]
    public class FabricantViewModel : EntityViewModel<Fabricant>, INavigationAware, IViewModelHeader
    {
        public string IconParentCommand => AppCommand.Icon1Path;
        public string Title => "Fabricants";
        public ICommand? PrimaryCommand { get; } = null;
        public IEnumerable<ICommand>? SecondaryCommands { get; set; }
        /// <summary>
        /// Static, so it can run without an instance; running it calls AppCommandAction, and
        /// IconParentCommand reads Icon1Path from it.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Fabricants",
            Icon1Path = "pack://application:,,,/Ressources/Icons/FabricantsSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/FabricantsSidebar2.png",
            ToolTip = "Ouvre la liste des fabricants de produits"
        };

        public FabricantViewModel(DalvoNo.Core.DataAccess.Repository<Fabricant> repository,
            DalvoNo.Core.Searching.SearchViewModel<Fabricant> searchViewModel)
            : base(repository, f => f.Id, searchViewModel: searchViewModel)
        {
            // Copies Id, Nom and Pays into a FabricantDto; rows of this type are what
            // DisplayEntity later hands to ConsultEntityAction.
            CurrentProjector = f => new FabricantDto { Id = f.Id, Nom = f.Nom, Pays = f.Pays };
            DisplayEntity = new Prism.Commands.DelegateCommand<FabricantDto>(async dto => await ConsultEntityAction(dto));
            // Starts the first load as soon as the view model is built; it comes after the
            // projector and command are assigned.
            RefreshCommand.Execute();
        }

        async Task ConsultEntityAction(FabricantDto? dto)
        {
            // A null row is ignored. Otherwise the Fabricant whose Id equals the row's Id is
            // fetched again, so a row with Id 7 queries f.Id == 7.
            if(dto is null) return;
            DisplayedEntity = await _repository.GetFirstOrDefaultAsync(f => f.Id == dto.Id);
        }

        static async Task AppCommandAction()
        {
            // Marshals navigation onto the application's Dispatcher thread. "TabRegion" must be a
            // region known to PrincipalViewModel.RegionManager, and FabricantView must be
            // registered for navigation under its class name.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(FabricantView));
            });
        }
        /// <summary>
        /// Returning true lets Prism reuse an existing instance on every navigation to this view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public void OnNavigatedTo(NavigationContext navigationContext) { }
    }
}
