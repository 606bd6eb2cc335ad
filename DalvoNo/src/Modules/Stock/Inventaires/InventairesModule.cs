/*
 * Prism module for inventories; its initialization hook runs no code.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core.Base;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Inventaires
{
    public partial class InventairesModule : IModule
    {
        /// <summary>
        /// Prism calls this after the module loads; nothing is registered or shown here.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

    }
}
