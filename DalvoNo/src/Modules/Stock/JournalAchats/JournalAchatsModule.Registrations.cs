/*
 * Registers the purchases journal over the base EntreeSet: its settings, its fixed-criteria
 * factory and the journal view for navigation.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.JournalAchats;

public partial class JournalAchatsModule
{
    /// <summary>
    /// The purchases journal (receipts, credit notes and discounts together); it opens the documents in their own tabs.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // No NouvelleEntreeCommandCaption and no EntreeViewName are set, and only the journal view
        // is registered below.
        containerRegistry.Register(typeof(EntreeJournalConfig<EntreeSet>), () => new EntreeJournalConfig<EntreeSet>
        {
            Title = "Journal des achats",
            AppCommandTitle = "Journal des achats",
            AppCommandIcon1Path = "pack://application:,,,/Ressources/Icons/JournalAchatsSidebar1.png",
            AppCommandIcon2Path = "pack://application:,,,/Ressources/Icons/JournalAchatsSidebar2.png",
            IconParentCommand = "pack://application:,,,/Ressources/Icons/JournalAchatsSidebar1.png",
            EntreeJournalViewName = "JournalAchatsView"
        });
        containerRegistry.Register<FixedCriterionDefinitionsFactory<EntreeSet>, JournalAchatsFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<JournalAchatsView, JournalAchatsViewModel>();
    }
}
