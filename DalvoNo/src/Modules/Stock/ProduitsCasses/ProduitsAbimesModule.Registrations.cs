/*
 * Registers the damaged-products module: a fixed-criteria factory for SortieProduitsAbimesSet and
 * the journal and entry views for navigation. No EntreeJournalConfig is registered in this method.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.ProduitsCasses;

public partial class ProduitsAbimesModule
{
    /// <summary>
    /// The damaged-products removals: journal and entry screen.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<SortieProduitsAbimesSet>, ProduitsAbimesFixedCriterionDefinitionsFactory>();
        containerRegistry.RegisterForNavigation<JournalProduitsAbimesView, JournalProduitsAbimesViewModel>();
        containerRegistry.RegisterForNavigation<ProduitsAbimesView, ProduitsAbimesViewModel>();
    }
}
