/*
 * Prism module part whose OnInitialized hook does nothing once the module loads.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Parapharmacie;

public partial class ParapharmacieModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
