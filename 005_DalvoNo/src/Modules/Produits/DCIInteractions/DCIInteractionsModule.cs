using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.DataAccess;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Produits.Dictionnaire;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Produits.DCIInteractions;

public class DCIInteractionsModule : IModule
{
    /// <summary>
    /// Intentionally empty: nothing is registered when this module initialises.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
