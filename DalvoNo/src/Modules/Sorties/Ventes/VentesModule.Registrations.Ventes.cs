/*
 * Registers for navigation the counter sale, the general and CHIFA sales journals, preparation and
 * the preparations journal; RegisterTypes calls this last.
 */
using Prism.Ioc;
using DalvoNo.Modules.Sorties.Preparations;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;

namespace DalvoNo.Modules.Sorties.Ventes;

public partial class VentesModule
{
    /// <summary>
    /// This is the body of the partial method declared in VentesModule.Registrations.cs.
    /// </summary>
    partial void RegisterVentesEtPreparations(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<VenteLibreView, VenteLibreViewModel>();
        containerRegistry.RegisterForNavigation<JournalVentesView, JournalVentesViewModel>();
        containerRegistry.RegisterForNavigation<JournalVenteChifaView, JournalVenteChifaViewModel>();
        containerRegistry.RegisterForNavigation<PreparationView, PreparationViewModel>();
        containerRegistry.RegisterForNavigation<JournalPreparationView, JournalPreparationViewModel>();
    }
}
