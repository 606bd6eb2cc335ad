/*
 * Prism module entry point. Its OnInitialized hook runs when the module loads and does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs.DalvoNo.Modules.Fournisseurs.Prestataires
{
    public partial class FournisseursModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
