/*
 * Registers the sales module with the Prism container. The rejection, to-check, lot output,
 * near-expiry lot and online order screens are registered for navigation. The change, card
 * payment, drawer opening and client order dialogs are registered by view name, and three services
 * are bound to their interfaces for injection. RegisterVentesEtPreparations then adds the counter
 * sale, journal and preparation screens.
 */
using Prism.Ioc;
using DalvoNo.Modules.Boutique.Services;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Sorties.LotsProchePeremption;
using DalvoNo.Modules.Sorties.LotsSorties;
using DalvoNo.Modules.Sorties.Ventes.CommandesClients;
using DalvoNo.Modules.Sorties.Ventes.CommandesEnLigne;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa.Rejets;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using DalvoNo.Modules.Sorties.Ventes.VentesAVerifier;

namespace DalvoNo.Modules.Sorties.Ventes;

public partial class VentesModule
{
    /// <summary>Sales screens, their dialogs and the services they inject through an interface.</summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<RejetsChifaView, RejetsChifaViewModel>();
        containerRegistry.RegisterForNavigation<VentesAVerifierView, VentesAVerifierViewModel>();
        containerRegistry.RegisterForNavigation<LotsSortiesView, LotsSortiesViewModel>();
        containerRegistry.RegisterForNavigation<LotsProchePeremptionView, LotsProchePeremptionViewModel>();
        containerRegistry.RegisterForNavigation<CommandesEnLigneView, CommandesEnLigneViewModel>();

        containerRegistry.RegisterDialog<MonnaieDialogView, MonnaieDialogViewModel>();
        containerRegistry.RegisterDialog<PaiementTpeDialogView, PaiementTpeDialogViewModel>();
        containerRegistry.RegisterDialog<MotifOuvertureTiroirDialogView, MotifOuvertureTiroirDialogViewModel>();
        containerRegistry.RegisterDialog<CommandeClientDialogView, CommandeClientDialogViewModel>();

        // Register binds each interface to a new instance at every resolution, not to a shared
        // one.
        containerRegistry.Register<IBoutiqueEncaissementService, BoutiqueEncaissementService>();
        containerRegistry.Register<IVitrinePublicationService, VitrinePublicationService>();
        containerRegistry.Register<IPreparationLabelService, PreparationLabelService>();

        // The counter sale, the journals and the preparations are registered after everything
        // above.
        RegisterVentesEtPreparations(containerRegistry);
    }

    /// <summary>The counter sale, the sales journals, preparations and online orders
    /// (VentesModule.Registrations.Ventes.cs).</summary>
    partial void RegisterVentesEtPreparations(IContainerRegistry containerRegistry);
}
