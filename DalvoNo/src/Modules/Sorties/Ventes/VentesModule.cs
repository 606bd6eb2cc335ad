using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Modules.Sorties.LignesSorties;

namespace DalvoNo.Modules.Sorties.Ventes;

public partial class VentesModule : IModule
{
    /// <summary>
    /// Charge la liste des produits à quantité saisie à la main (<see cref="PolitiqueQteSortie"/>) ;
    /// registrations happen elsewhere in this module.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        PolitiqueQteSortie.Initialiser(containerProvider.Resolve<Func<Microsoft.EntityFrameworkCore.DbContext>>());
        _ = PolitiqueQteSortie.ChargerAsync();
    }
}
