/*
 * Prism module for cash operations. Its post-load initialization step does no work.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

public partial class OperationCaisseModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider) { }
}
