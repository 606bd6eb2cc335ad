/*
 * Prism module for stock regularisation whose step run after container setup does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Stock.Regularisation;

public partial class RegularisationModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
