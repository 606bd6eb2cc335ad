using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;
using Prism.Ioc;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleModule
{
    /// <summary>
    /// The progress reporter is one instance shared by the aggregation host and the status
    /// indicator (the ordering centre and order journal views stay out while their view models are pending).
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<IStatsProgressReporter, StatsProgressReporter>();
    }
}
