using DalvoNo.Modules.Fournisseurs.Creances;
using Prism.Ioc;

namespace DalvoNo.Modules.Fournisseurs.Financials;

public partial class FournisseurFinancialsModule
{
    /// <summary>
    /// Supplier finances: the tab host, payments, balances, due invoices and the payment photo
    /// capture dialog.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<FournisseurFinancialsView, FournisseurFinancialsViewModel>();
        containerRegistry.RegisterForNavigation<SoldesFournisseursView, SoldesFournisseursViewModel>();
        containerRegistry.RegisterForNavigation<PaiementsFournisseursView, PaiementsFournisseursViewModel>();
        containerRegistry.RegisterForNavigation<CreancesView, CreancesViewModel>();
        containerRegistry.RegisterDialog<PaiementFournisseurCaptureDialogView, PaiementFournisseurCaptureDialogViewModel>();
    }
}
