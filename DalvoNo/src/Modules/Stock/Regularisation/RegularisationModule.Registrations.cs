/*
 * Registers the stock-regularisations module and owns its journal settings. CreerConfigJournal
 * builds them both for the container and for the journal view model's sidebar command. Each call
 * returns a new object, so the two never share an instance but always hold the same values.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.Regularisation;

public partial class RegularisationModule
{
    /// <summary>Réglages du journal, lus aussi par son entrée de la barre latérale.</summary>
    internal static EntreeJournalConfig<EntreeRegularisationSet> CreerConfigJournal() => new()
    {
        Title = "Régularisations",
        AppCommandTitle = "Régularisations",
        NouvelleEntreeCommandCaption = "Régularisation",
        AppCommandIcon1Path = "pack://application:,,,/Ressources/Icons/RegularisationSidebar1.png",
        AppCommandIcon2Path = "pack://application:,,,/Ressources/Icons/RegularisationSidebar2.png",
        IconParentCommand = "pack://application:,,,/Ressources/Icons/RegularisationSidebar1.png",
        EntreeJournalViewName = "RegularisationJournalView",
        EntreeViewName = "RegularisationView"
    };

    /// <summary>
    /// The journal of stock regularisations and the entry screen of one regularisation.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Passed as a method group, so each resolve calls CreerConfigJournal again.
        containerRegistry.Register(typeof(EntreeJournalConfig<EntreeRegularisationSet>), CreerConfigJournal);
        containerRegistry.Register<FixedCriterionDefinitionsFactory<EntreeRegularisationSet>, RegularisationFixedCriterionDefinitionsFactory>();
        // These two views are the ones named as strings by EntreeJournalViewName and
        // EntreeViewName in CreerConfigJournal.
        containerRegistry.RegisterForNavigation<RegularisationJournalView, RegularisationJournalViewModel>();
        containerRegistry.RegisterForNavigation<RegularisationView, RegularisationViewModel>();
    }
}
