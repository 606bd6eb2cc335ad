/*
 * Prism module that starts the background sync loop once the container is built; its registrations
 * come from RegisterMessaging, since RegisterTypes adds none.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Messaging.Core.Interfaces;
using DalvoNo.Messaging.Providers;
using DalvoNo.Messaging.Core;
using DalvoNo.Messaging.Services;

namespace DalvoNo.Messaging.Prism
{
    /// <summary>
    /// Module Prism pour le système de messagerie
    /// </summary>
    public class MessagingModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var trigger = containerProvider.Resolve<IMessagingBackgroundTrigger>();
            trigger.Start();
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }
    }
}
