/*
 * Prism module hook; its OnInitialized here does nothing when the module is loaded.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Modules.Sorties.LignesSorties;

namespace DalvoNo.Modules.Stock.ProduitsPerimes
{
    public partial class ProduitsPerimesModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
