/*
 * Registers the messaging services as container singletons, with the Telegram provider built from
 * the given token. MessagingManager also needs a Func<DbContext> and an IMessagingSettings, which
 * are not registered here.
 */
using Prism.Ioc;
using DalvoNo.Messaging.Core.Interfaces;
using DalvoNo.Messaging.Providers;
using DalvoNo.Messaging.Core;
using DalvoNo.Messaging.Persistence;
using DalvoNo.Messaging.Services;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Messaging.Prism
{
    public static class MessagingModuleExtensions
    {
        public static void RegisterMessaging(this IContainerRegistry containerRegistry, string telegramToken)
        {

            // The file-based store, not EfOffsetStore, holds the polling offset.
            containerRegistry.RegisterSingleton<IOffsetStore, FileOffsetStore>();

            containerRegistry.RegisterSingleton<INotificationProvider>(container =>
            {
                var offsetStore = container.Resolve<IOffsetStore>();
                return new TelegramProvider(telegramToken, offsetStore);
            });

            containerRegistry.RegisterSingleton<IMessagingManager, MessagingManager>();

            containerRegistry.RegisterSingleton<IMessagingBackgroundTrigger, MessagingBackgroundTrigger>();
        }
    }
}
