/*
 * Sends messages through one provider and keeps any message whose send throws in a database queue
 * for later resend. SyncPendingMessagesAsync resends the queue in creation order, then polls the
 * provider for incoming messages. A static semaphore keeps syncs from overlapping, and each
 * database step opens and disposes its own context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Messaging.Core.Entities;
using DalvoNo.Messaging.Core.Interfaces;

namespace DalvoNo.Messaging.Core
{
    public class MessagingManager : IMessagingManager
    {
        private readonly INotificationProvider _provider;
        private readonly Func<DbContext> _contextFactory;
        private readonly IMessagingSettings _settings;
        /// <summary>
        /// Static, so it is shared by every instance: one sync at a time process-wide.
        /// </summary>
        private static readonly SemaphoreSlim _syncLock = new(1, 1);

        public MessagingManager(
            INotificationProvider providers, 
            Func<DbContext> contextFactory,
            IMessagingSettings settings)
        {
            _provider = providers;
            _contextFactory = contextFactory;
            _settings = settings;
        }

        /// <summary>
        /// Envoie un message et gère les erreurs réseau
        /// </summary>
        public async Task SendSecureAsync(MessageRequest request)
        {
            try
            {
                // Any exception here, including TelegramProvider's network wrapper, queues the
                // request instead of reaching the caller; buttons are not queued.
                await _provider.SendMessageAsync(request);
            }
            catch (Exception ex)
            {
                _ = ex;
                
                // On met en file d'attente pour réessayer plus tard
                await EnqueueMessageAsync(request, _provider.Name);
            }
        }

        /// <summary>
        /// Récupère les messages et retraite la file d'attente
        /// </summary>
        public async Task<List<ReceivedMessage>> SyncPendingMessagesAsync()
        {
            // Wait(0) never blocks: an overlapping call returns an empty list at once.
            if (!_syncLock.Wait(0))
            {
                return new List<ReceivedMessage>();
            }

            // An exception from the queue step skips polling; finally still frees the lock.
            try
            {
                // Retraitement de la file d'attente sortante
                await ProcessOutboxQueueAsync();

                // Réception des messages
                var messages = await _provider.PollMessagesAsync();
                return messages;
            }
            finally
            {
                _syncLock.Release();
            }
        }

        private async Task ProcessOutboxQueueAsync()
        {
            using var context = _contextFactory();
            var activeProvider = _provider;

            // Lire les messages en attente
            var pending = await context.Set<OutgoingMessage>()
                                      .OrderBy(m => m.CreatedAt)
                                      .Take(20)
                                      .ToListAsync();

            // At most the 20 oldest rows are handled per sync.
            if (!pending.Any()) 
                return;

            foreach (var msg in pending)
            {
                try
                {
                    await activeProvider.SendMessageAsync(new MessageRequest
                    {
                        TargetId = msg.TargetId,
                        Text = msg.Content,
                        FilePath = msg.FilePath
                    });

                    // Only tracked here; it is written by the SaveChangesAsync after the loop.
                    context.Set<OutgoingMessage>().Remove(msg);

                    await Task.Delay(1000);
                }
                catch (Exception)
                {
                    msg.RetryCount++;
                    
                    // With MaxRetries 3, the row is dropped on its fourth failed resend, as
                    // RetryCount goes from 3 to 4.
                    if (msg.RetryCount > _settings.MaxRetries)
                    {
                        context.Set<OutgoingMessage>().Remove(msg);
                    }
                    // Later rows wait for the next sync, staying behind the failed one in
                    // CreatedAt order.
                    break;
                }
            }

            await context.SaveChangesAsync();
        }
        
        private async Task EnqueueMessageAsync(MessageRequest request, string providerName)
        {
            using var context = _contextFactory();
            // Content is required in the mapping, so a null Text becomes empty; CreatedAt sets the
            // resend order.
            var queuedMessage = new OutgoingMessage
            {
                TargetId = request.TargetId,
                Content = request.Text ?? string.Empty,
                FilePath = request.FilePath,
                CreatedAt = DateTime.Now,
                RetryCount = 0
            };
            
            context.Set<OutgoingMessage>().Add(queuedMessage);
            await context.SaveChangesAsync();
        }
    }
}
