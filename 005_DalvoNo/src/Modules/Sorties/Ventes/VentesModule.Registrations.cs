using Prism.Ioc;
using DalvoNo.Modules.Boutique.Services;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Sorties.LotsProchePeremption;
using DalvoNo.Modules.Sorties.LotsSorties;
using DalvoNo.Modules.Sorties.Preparations;
using DalvoNo.Modules.Sorties.Ventes.CommandesClients;
using DalvoNo.Modules.Sorties.Ventes.CommandesEnLigne;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa.Rejets;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using DalvoNo.Modules.Sorties.Ventes.VentesAVerifier;

namespace DalvoNo.Modules.Sorties.Ventes;

public partial class VentesModule
{
    /// <summary>Sales screens, their dialogs and the services they inject through an interface.</summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<VenteLibreView, VenteLibreViewModel>();
        containerRegistry.RegisterForNavigation<JournalVentesView, JournalVentesViewModel>();
        containerRegistry.RegisterForNavigation<JournalVenteChifaView, JournalVenteChifaViewModel>();
        containerRegistry.RegisterForNavigation<RejetsChifaView, RejetsChifaViewModel>();
        containerRegistry.RegisterForNavigation<VentesAVerifierView, VentesAVerifierViewModel>();
        containerRegistry.RegisterForNavigation<CommandesEnLigneView, CommandesEnLigneViewModel>();
        containerRegistry.RegisterForNavigation<LotsSortiesView, LotsSortiesViewModel>();
        containerRegistry.RegisterForNavigation<LotsProchePeremptionView, LotsProchePeremptionViewModel>();
        containerRegistry.RegisterForNavigation<PreparationView, PreparationViewModel>();
        containerRegistry.RegisterForNavigation<JournalPreparationView, JournalPreparationViewModel>();

        containerRegistry.RegisterDialog<MonnaieDialogView, MonnaieDialogViewModel>();
        containerRegistry.RegisterDialog<PaiementTpeDialogView, PaiementTpeDialogViewModel>();
        containerRegistry.RegisterDialog<MotifOuvertureTiroirDialogView, MotifOuvertureTiroirDialogViewModel>();
        containerRegistry.RegisterDialog<CommandeClientDialogView, CommandeClientDialogViewModel>();

        containerRegistry.Register<IBoutiqueEncaissementService, BoutiqueEncaissementService>();
        containerRegistry.Register<IVitrinePublicationService, VitrinePublicationService>();
        containerRegistry.Register<IPreparationLabelService, PreparationLabelService>();
    }
}
