using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Sorties.FacturesVentes
{
    /// <summary>
    /// Module du journal des factures de vente.
    /// </summary>
    public partial class FacturesVentesModule : IModule
    {
        /// <summary>
        /// Empty: the module registers nothing here.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider) { }
    }
}
