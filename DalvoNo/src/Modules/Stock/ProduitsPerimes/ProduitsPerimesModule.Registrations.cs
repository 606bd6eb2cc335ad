/*
 * Registers the expired-products module: a fixed-criteria factory for SortieProduitsPerimesSet,
 * the journal and entry views for navigation, and the print preview dialog. Like the
 * damaged-products module, it registers no EntreeJournalConfig.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.ProduitsPerimes;

public partial class ProduitsPerimesModule
{
    /// <summary>
    /// The expired-products removals: journal, entry screen and print preview dialog.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<SortieProduitsPerimesSet>, ProduitsPerimesFixedCriterionDefinitionsFactory>();
        containerRegistry.RegisterForNavigation<JournalProduitsPerimesView, JournalProduitsPerimesViewModel>();
        containerRegistry.RegisterForNavigation<ProduitsPerimesView, ProduitsPerimesViewModel>();
        // The dialog's name is its view type name, which contains a ç, so callers must use that
        // exact spelling.
        containerRegistry.RegisterDialog<ProduitsPerimesAperçuDialogView, ProduitsPerimesAperçuDialogViewModel>();
    }
}
