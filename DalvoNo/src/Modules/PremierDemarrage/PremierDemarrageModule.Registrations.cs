/*
 * Registers the first-start screen for navigation.
 */
using Prism.Ioc;

namespace DalvoNo.Modules.PremierDemarrage;

public partial class PremierDemarrageModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // As a singleton, every navigation to the view reuses one view model.
        containerRegistry.RegisterSingleton<PremierDemarrageViewModel>();
        containerRegistry.RegisterForNavigation<PremierDemarrageView, PremierDemarrageViewModel>();
    }
}
