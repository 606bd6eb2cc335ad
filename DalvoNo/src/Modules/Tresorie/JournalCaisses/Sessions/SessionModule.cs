/*
 * Prism module for cash sessions: OnInitialized does nothing, and ConfigFactory supplies the
 * journal settings of the type SessionJournalViewModel's constructor takes.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Modules.Stock;
using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions
{
    public partial class SessionModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        /// <summary>
        /// Builds a new config on each call; the icon paths are WPF pack URIs to image resources
        /// built into the application.
        /// </summary>
        private static EntreeJournalConfig<SessionSet> ConfigFactory()
        {
            return new EntreeJournalConfig<SessionSet>
            {
                Title = "Sessions",
                AppCommandTitle = "Sessions",
                NouvelleEntreeCommandCaption = "Session",
                AppCommandIcon1Path = "pack://application:,,,/Ressources/Icons/SessionSidebar1.png",
                AppCommandIcon2Path = "pack://application:,,,/Ressources/Icons/SessionSidebar2.png",
                IconParentCommand = "pack://application:,,,/Ressources/Icons/SessionSidebar1.png",
                EntreeJournalViewName = "SessionJournalView",
                EntreeViewName = "",
            };
        }
    }
}
