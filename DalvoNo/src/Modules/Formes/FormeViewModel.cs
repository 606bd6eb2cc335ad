/*
 * Drives the Forme tab. The base EntityViewModel gets the repository, the Id key selector and the
 * search panel. This class supplies a projector to FormeDto rows and a command that reloads the
 * chosen entity from the repository. A static AppCommand opens FormeView in the main tab region
 * through Prism navigation, and the navigation hooks accept reuse and otherwise do nothing.
 */
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Principal;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using System;

namespace DalvoNo.Modules.Formes
{
    [SecureResource("Forme")]
    public class FormeViewModel : EntityViewModel<Forme>, INavigationAware, IViewModelHeader
    {
        public string IconParentCommand => AppCommand.Icon1Path;
        public string Title => "Formes";
        public ICommand? PrimaryCommand { get; } = null;
        public IEnumerable<ICommand>? SecondaryCommands { get; set; }
        /// <summary>
        /// Static, so it can be invoked without a FormeViewModel instance; IconParentCommand reuses
        /// its Icon1Path.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Formes",
            Icon1Path = "pack://application:,,,/Ressources/Icons/FormesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/FormesSidebar2.png",
            ToolTip = "Ouvre la liste des formes pharmaceutiques (comprimé, sirop, etc.)"
        };

        public FormeViewModel(DalvoNo.Core.DataAccess.Repository<Forme> repository,
            DalvoNo.Core.Searching.SearchViewModel<Forme> searchViewModel)
            : base(repository, f => f.Id, searchViewModel: searchViewModel)
        {
            // Each Forme becomes a FormeDto holding Id, Nom and NomNormalise; DisplayEntity is
            // typed to receive these rows.
            CurrentProjector = f => new FormeDto { Id = f.Id, Nom = f.Nom, NomNormalise = f.NomNormalise };
            DisplayEntity = new Prism.Commands.DelegateCommand<FormeDto>(async dto => await ConsultEntityAction(dto));
            // Triggers the initial load last, once the projector and display command are in place.
            RefreshCommand.Execute();
        }

        async Task ConsultEntityAction(FormeDto? dto)
        {
            // Null selection is ignored; otherwise the Forme with the row's Id is fetched and
            // becomes DisplayedEntity.
            if(dto is null) return;
            DisplayedEntity = await _repository.GetFirstOrDefaultAsync(f => f.Id == dto.Id);
        }

        static async Task AppCommandAction()
        {
            // Runs the navigation request on the application Dispatcher; FormeView must be
            // registered for navigation under its class name in "TabRegion".
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(FormeView));
            });
        }
        /// <summary>
        /// Always true, so Prism reuses the existing instance rather than creating another.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
        public void OnNavigatedTo(NavigationContext navigationContext) { }
    }
}
