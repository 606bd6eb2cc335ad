/*
 * Registers the supplier credit notes module: a lambda that builds its journal settings on each
 * resolve, the factory of its fixed search criteria, and the journal and entry views for
 * navigation.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.Avoirs;

public partial class AvoirsModule
{
    /// <summary>
    /// The supplier credit notes journal and the entry screen of one credit note.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // The settings are written inline rather than through a shared method. AvoirJournalView
        // and AvoirView, named here as strings, are the two views registered below for navigation,
        // so these strings and the view class names move together.
        containerRegistry.Register(typeof(EntreeJournalConfig<EntreeAvoirSet>), () => new EntreeJournalConfig<EntreeAvoirSet>
        {
            Title = "Avoirs",
            AppCommandTitle = "Avoirs",
            NouvelleEntreeCommandCaption = "Avoir",
            AppCommandIcon1Path = "pack://application:,,,/Ressources/Icons/AvoirsSidebar1.png",
            AppCommandIcon2Path = "pack://application:,,,/Ressources/Icons/AvoirsSidebar2.png",
            IconParentCommand = "pack://application:,,,/Ressources/Icons/AvoirsSidebar1.png",
            EntreeJournalViewName = "AvoirJournalView",
            EntreeViewName = "AvoirView"
        });
        containerRegistry.Register<FixedCriterionDefinitionsFactory<EntreeAvoirSet>, AvoirFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<AvoirJournalView, AvoirsJournalViewModel>();
        containerRegistry.RegisterForNavigation<AvoirView, AvoirEntityVieModel>();
    }
}
