/*
 * Prism module for DCI interactions. Once the module is initialized, it gives the sale-line
 * interaction cache a DbContext factory resolved from the container.
 */
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Principal;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Produits.DCIInteractions;

public partial class DCIInteractionsModule : IModule
{
    /// <summary>
    /// Func&lt;DbContext&gt; must already be registered in the container when this runs, or Resolve
    /// fails.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // The in-sale interaction alerts read the reference through this cache.
        DalvoNo.Modules.Sorties.LignesSorties.DciInteractionsCache.Initialiser(
            containerProvider.Resolve<Func<Microsoft.EntityFrameworkCore.DbContext>>());
    }
}
