/*
 * Registers the received-exchanges module: journal settings built on each resolve, a factory of
 * fixed search criteria for EntreesEchangeRecuSet, and the entry view for navigation.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.Echanges.Recus;

public partial class EchangeRecuModule
{
    /// <summary>
    /// Received exchanges: their journal (a sub-tab of EchangesView) and the entry screen of one exchange.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // EntreeJournalViewName is EchangesView, the value the sent-exchanges settings also use,
        // so both settings point to one journal view.
        containerRegistry.Register(typeof(EntreeJournalConfig<EntreesEchangeRecuSet>), () => new EntreeJournalConfig<EntreesEchangeRecuSet>
        {
            Title = "Échanges reçus",
            AppCommandTitle = "Échanges reçus",
            NouvelleEntreeCommandCaption = "Échange reçu",
            AppCommandIcon1Path = "pack://application:,,,/Ressources/Icons/EchangesSidebar1.png",
            AppCommandIcon2Path = "pack://application:,,,/Ressources/Icons/EchangesSidebar2.png",
            IconParentCommand = "pack://application:,,,/Ressources/Icons/EchangesSidebar1.png",
            EntreeJournalViewName = "EchangesView",
            EntreeViewName = "EchangeRecuView"
        });
        // Searches over EntreesEchangeRecuSet resolve this factory for their fixed criteria; the
        // sent-exchanges module registers no such factory.
        containerRegistry.Register<FixedCriterionDefinitionsFactory<EntreesEchangeRecuSet>, EchangesRecusFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<EchangeRecuView, EchangeRecuViewModel>();
    }
}
