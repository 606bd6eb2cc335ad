/*
 * Prism module for the purchase journal; its OnInitialized hook does no work.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using DalvoNo.Core.Security.Services;

namespace DalvoNo.Modules.Stock.JournalAchats
{
    public partial class JournalAchatsModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
