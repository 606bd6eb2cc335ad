/*
 * Registers the assistant screen for Prism region navigation, pairing its view with its view
 * model.
 */
using Prism.Ioc;

namespace DalvoNo.Modules.Assistant;

public partial class AssistantModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<AssistantView, AssistantViewModel>();
    }
}
