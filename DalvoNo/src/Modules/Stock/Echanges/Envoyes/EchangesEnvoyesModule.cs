/*
 * Module entry point for sent exchanges; its OnInitialized hook does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Echanges.Envoyes;

public partial class EchangesEnvoyesModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
