/*
 * Registers the inventories module: journal settings, fixed-criteria factories for inventories and
 * for their lines, and the journal and counting views for navigation.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.Inventaires;

public partial class InventairesModule
{
    /// <summary>
    /// The inventories journal and the counting screen of one inventory.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // The view names use nameof, so renaming a view class keeps them in step. Only
        // IconParentCommand is set here, not the two sidebar icon paths.
        containerRegistry.Register(typeof(EntreeJournalConfig<InventairesSet>), () => new EntreeJournalConfig<InventairesSet>
        {
            Title = "Inventaires",
            AppCommandTitle = "Inventaires",
            NouvelleEntreeCommandCaption = "Inventaire",
            IconParentCommand = "pack://application:,,,/Ressources/Icons/InventaireSidebar1.png",
            EntreeJournalViewName = nameof(InventairesJournalView),
            EntreeViewName = nameof(InventaireView)
        });
        containerRegistry.Register<FixedCriterionDefinitionsFactory<InventairesSet>, InventairesFixedCriterionDefinitionsFactory>();
        // A second factory, for LigneInventaireSet, so searches over inventory lines get their own
        // fixed criteria.
        containerRegistry.Register<FixedCriterionDefinitionsFactory<LigneInventaireSet>, LigneInventaireFixedCriterionDefinitionsFactory>();
        containerRegistry.RegisterForNavigation<InventairesJournalView, InventairesJournalViewModel>();
        containerRegistry.RegisterForNavigation<InventaireView, InventairesViewModel>();
    }
}
