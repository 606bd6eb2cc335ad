/*
 * Registers the sent-exchanges module: its journal settings and its entry view for navigation. The
 * settings name EchangesView as the journal view, the same view the received-exchanges settings
 * name.
 */
using DalvoNo.Models;
using Prism.Ioc;

namespace DalvoNo.Modules.Stock.Echanges.Envoyes;

public partial class EchangesEnvoyesModule
{
    /// <summary>
    /// Sent exchanges: their journal (a sub-tab of EchangesView) and the entry screen of one exchange.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Same icon paths and the same journal view name as the received-exchanges settings; only
        // the titles, caption and EntreeViewName differ.
        containerRegistry.Register(typeof(EntreeJournalConfig<SortieEchangeEnvoyeSet>), () => new EntreeJournalConfig<SortieEchangeEnvoyeSet>
        {
            Title = "Échanges envoyés",
            AppCommandTitle = "Échanges envoyés",
            NouvelleEntreeCommandCaption = "Échange envoyé",
            AppCommandIcon1Path = "pack://application:,,,/Ressources/Icons/EchangesSidebar1.png",
            AppCommandIcon2Path = "pack://application:,,,/Ressources/Icons/EchangesSidebar2.png",
            IconParentCommand = "pack://application:,,,/Ressources/Icons/EchangesSidebar1.png",
            EntreeJournalViewName = "EchangesView",
            EntreeViewName = "EchangeEnvoyeView"
        });
        containerRegistry.RegisterForNavigation<EchangeEnvoyeView, EchangesEnvoyesViewModel>();
    }
}
