/*
 * Registers the AI services as container singletons and chooses which IAIService implementation
 * callers receive, depending on whether the proxy has been configured.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.AI.Services;

namespace DalvoNo.Modules.Core.AI;

public class AIModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<SecureConfigService>();
        containerRegistry.RegisterSingleton<FirstRunService>();
        containerRegistry.RegisterSingleton<GeminiProxyService>();
        // Proxy IA configuré (FirstRunService) : le proxy ; sinon le service qui explique qu'il manque.
        containerRegistry.RegisterSingleton<IAIService>(c =>
            c.Resolve<FirstRunService>().IsConfigured()
                ? new DalvoNo.AI.GeminiProxyAIService(c.Resolve<SecureConfigService>())
                : new AiIndisponibleService());
    }
}
