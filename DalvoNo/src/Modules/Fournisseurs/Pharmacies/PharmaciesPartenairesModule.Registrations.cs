/*
 * Registers the partner pharmacies screen for region navigation and the pharmacy merge dialog, so
 * both can be opened by name.
 */
using DalvoNo.Modules.Fournisseurs.Pharmacies.Fusion;
using Prism.Ioc;

namespace DalvoNo.Modules.Fournisseurs.Pharmacies
{
    public partial class PharmaciesPartenairesModule
    {
        /// <summary>
        /// The partner pharmacies screen and its merge dialog.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<PharmaciesPartenairesView, PharmaciesPartenairesViewModel>();
            // This lets IDialogService open the merge dialog by the view's name.
            containerRegistry.RegisterDialog<FusionnerPharmaciesView, FusionnerPharmaciesViewModel>();
        }
    }
}
