/*
 * Prism module entry point; its OnInitialized hook does no work here.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Avoirs
{
    public partial class AvoirsModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
