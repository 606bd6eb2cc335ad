/*
 * Prism module for DCIs; its OnInitialized body is empty.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.DCIs
{
    public partial class DCIsModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
