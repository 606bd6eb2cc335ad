/*
 * Prism module hook whose OnInitialized here does no work once loaded.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Stock.ProduitsCasses
{
    public partial class ProduitsAbimesModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
