using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Produits.Lots;

/// <summary>
/// Déclaration du module Stock.
/// </summary>
public partial class StockModule : IModule
{
  /// <summary>
  /// Nothing to set up once the module has loaded.
  /// </summary>
  public void OnInitialized(IContainerProvider containerProvider) { }
}
