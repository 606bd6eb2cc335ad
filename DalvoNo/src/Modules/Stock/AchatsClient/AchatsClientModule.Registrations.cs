/*
 * Registers the customer-purchases module with the Prism container: the journal settings, the
 * factory of its fixed search criteria, and the journal and entry views with their view models for
 * navigation. CreerConfigJournal returns a new settings object on each call, so the container and
 * the sidebar command each get their own copy with identical values.
 */
using BrinoVan.DomainModels.Models;
using DalvoNo.Core.Searching;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.AchatsClient;

public partial class AchatsClientModule
{
    /// <summary>Réglages du journal, lus aussi par son entrée de la barre latérale.</summary>
    internal static EntreeJournalConfig<EntreesAchatClientSet> CreerConfigJournal() => new()
    {
        Title = "Achats clients",
        AppCommandTitle = "Achats clients",
        NouvelleEntreeCommandCaption = "Achat client",
        AppCommandIcon1Path = "pack://application:,,,/Ressources/Icons/AchatsClientSidebar1.png",
        AppCommandIcon2Path = "pack://application:,,,/Ressources/Icons/AchatsClientSidebar2.png",
        IconParentCommand = "pack://application:,,,/Ressources/Icons/AchatsClientSidebar1.png",
        EntreeJournalViewName = "AchatsClientJournalView",
        EntreeViewName = "AchatsClientView"
    };

    /// <summary>
    /// The journal of purchases from customers and the entry screen of one purchase.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Passed as a method group, so CreerConfigJournal runs again on every resolve.
        containerRegistry.Register(typeof(EntreeJournalConfig<EntreesAchatClientSet>), CreerConfigJournal);
        containerRegistry.Register<FixedCriterionDefinitionsFactory<EntreesAchatClientSet>, AchatsClientFixedCriterionDefinitionsFactory>();
        // The two views registered here are the ones named as strings by EntreeJournalViewName and
        // EntreeViewName in the settings above.
        containerRegistry.RegisterForNavigation<AchatsClientJournalView, AchatsClientJournalViewModel>();
        containerRegistry.RegisterForNavigation<AchatsClientView, AchatsClientViewModel>();
    }
}
