/*
 * Prism module for the Forme screens; OnInitialized performs no work.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Formes;

public partial class FormesModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
