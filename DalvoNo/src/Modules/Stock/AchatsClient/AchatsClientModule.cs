/*
 * Prism module for client purchases; OnInitialized does no work once the container is built.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Stock.AchatsClient
{
    public partial class AchatsClientModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
