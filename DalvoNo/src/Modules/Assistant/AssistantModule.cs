/*
 * Makes the assistant a Prism module whose initialization hook does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Assistant;

public partial class AssistantModule : IModule
{
    /// <summary>
    /// Prism calls this after type registration, and it resolves nothing from the container.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
