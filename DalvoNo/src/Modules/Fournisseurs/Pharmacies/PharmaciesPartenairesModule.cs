/*
 * Prism module entry point whose OnInitialized hook does nothing at load.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Fournisseurs.Pharmacies
{
    public partial class PharmaciesPartenairesModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
