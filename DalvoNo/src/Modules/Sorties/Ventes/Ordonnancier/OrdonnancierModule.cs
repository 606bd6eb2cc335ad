/*
 * Prism module for this journal; its OnInitialized hook runs no code.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

public partial class OrdonnancierModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
