/*
 * Registers the financial discount journal view and edit view with their view models, so regions
 * can navigate to them by name; initialization itself does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Stock.RemisesFinancieres;

public class RemisesFinancieresModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {

    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<RemiseFinanciereJournalView, RemiseFinanciereJournalViewModel>();
        containerRegistry.RegisterForNavigation<RemiseFinanciereView, RemiseFinanciereViewModel>();
    }
}
