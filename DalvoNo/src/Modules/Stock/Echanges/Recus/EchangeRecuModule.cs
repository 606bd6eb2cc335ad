/*
 * Module class for received exchanges; its post-load initialization hook is empty.
 */
using System.Diagnostics.CodeAnalysis;
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Stock.Echanges.Recus;

public partial class EchangeRecuModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
