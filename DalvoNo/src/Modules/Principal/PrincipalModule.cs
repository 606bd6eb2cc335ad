/*
 * Prism module for the main screen. Prism calls RegisterTypes first, which ties PrincipalView to
 * PrincipalViewModel for navigation. OnInitialized then sets up security, loads the workstation
 * context, and links the main view model to saved settings and to tab closing. Last, it navigates
 * PrincipalRegion to PrincipalView by name, which only works because of that earlier registration.
 */
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Configurations.Parametres;
using DalvoNo.Modules.Configurations.Postes;

namespace DalvoNo.Modules.Principal
{
    public class PrincipalModule : IModule
    {
        private readonly IRegionManager _regionManager;

        public PrincipalModule(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            SecurityBootstrapper.InitializePrism8(containerProvider);
            // Poste de ce PC (numéro de série du disque), lu par les VMs de caisse et de vente.
            PosteContext.EnsureLoaded(containerProvider.Resolve<PostesRepository>());
            // This one pvm instance is captured by both the event subscription and the close
            // action below, so both act on the same view model.
            var pvm = containerProvider.Resolve<PrincipalViewModel>();
            // Les actions rapides choisies dans « Paramètres » paraissent dès l'enregistrement.
            containerProvider.Resolve<IEventAggregator>().GetEvent<ParametresSavedEvent>().Subscribe(pvm.ChargerActionsRapides);
            var monitor = containerProvider.Resolve<RegionSecurityMonitor>();
            // A view closed in TabRegion first goes through the main view model's close command,
            // so that command's own handling applies. Only when CanExecute refuses the view does
            // ctx.RemoveDefault fall back to the default removal.
            monitor.RegisterCloseAction("TabRegion", ctx =>
            {
                if (pvm.CloseTabCommand.CanExecute(ctx.View))
                {
                    pvm.CloseTabCommand.Execute(ctx.View);
                }
                else
                {
                    ctx.RemoveDefault();
                }
            });
            var regionManager = containerProvider.Resolve<IRegionManager>();
            // This must stay last, after the event and close wiring are in place. The key is the
            // view's type name, which is the default name RegisterForNavigation registers under.
            regionManager.RequestNavigate("PrincipalRegion", nameof(PrincipalView));
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<PrincipalView, PrincipalViewModel>();
        }
    }
}
