/*
 * Prism module entry whose OnInitialized step does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Modules.Core.MessageBoxViews;

namespace DalvoNo.Modules.Clients
{
    public partial class CLientsModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider) { }
    }
}
