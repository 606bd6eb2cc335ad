using DalvoNo.Modules.Fournisseurs.Fusion;
using DalvoNo.Modules.Fournisseurs.Reclamations;
using Prism.Ioc;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs.DalvoNo.Modules.Fournisseurs.Prestataires
{
    public partial class FournisseursModule
    {
        /// <summary>
        /// The suppliers screen (three lists in tabs), its merge dialog and the claims journal.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<global::DalvoNo.Modules.Fournisseurs.Prestataires.FournisseursView, FournisseursViewModel>();
            containerRegistry.RegisterDialog<FusionnerFournisseursView, FusionnerFournisseursViewModel>();
            containerRegistry.RegisterForNavigation<ReclamationsView, ReclamationsViewModel>();
            }
    }
}
