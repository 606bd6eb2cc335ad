using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;
using Prism.Ioc;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleModule
{
    /// <summary>
    /// The progress reporter is one instance shared by the aggregation host and the status
    /// indicator.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<IStatsProgressReporter, StatsProgressReporter>();
        containerRegistry.RegisterForNavigation<CentraleCommandesView, CentraleCommandesViewModel>();
        containerRegistry.RegisterForNavigation<CommandesJournalView, CommandesJournalViewModel>();
    }
}
