/*
 * Declares a Prism module for first start whose initialization step does nothing here.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>
/// Module Premier démarrage.
/// </summary>
public partial class PremierDemarrageModule : IModule
{
    /// <summary>
    /// Prism calls this after registration; no work happens at that point.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
