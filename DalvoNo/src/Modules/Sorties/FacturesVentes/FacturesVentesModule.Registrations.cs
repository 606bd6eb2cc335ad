using Prism.Ioc;

namespace DalvoNo.Modules.Sorties.FacturesVentes
{
    public partial class FacturesVentesModule
    {
        /// <summary>Invoice journal and invoice screen, and the A4 print service they inject.</summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<FactureVenteJournalView, FactureVenteJournalViewModel>();
            containerRegistry.RegisterForNavigation<FactureVenteView, FactureVenteViewModel>();
            containerRegistry.Register<IFactureVentePrintService, FactureVentePrintService>();
        }
    }
}
