using Microsoft.Extensions.Hosting;
using DalvoNo.Messaging.Core;

namespace DalvoNo.Messaging.Services;

/// <summary>
/// Hosted-service loop that runs the messaging sync every 30 seconds until the host stops.
/// </summary>
public class MessagingBackgroundService : BackgroundService
{
    private readonly IMessagingManager _messagingManager;

    // Intervalle de synchronisation
    private readonly TimeSpan _syncInterval = TimeSpan.FromSeconds(30);

    public MessagingBackgroundService(IMessagingManager messagingManager)
    {
        _messagingManager = messagingManager;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Utiliser un PeriodicTimer moderne (.NET 6+) au lieu de Task.Delay
        using var timer = new PeriodicTimer(_syncInterval);

        // Attend le prochain tick ou arrêt
        while (await timer.WaitForNextTickAsync(stoppingToken) && !stoppingToken.IsCancellationRequested)
        {
            // Any sync failure is swallowed so one bad cycle does not end the loop; the next tick
            // retries.
            try
            {
                // Exécute la synchro des messages
                await _messagingManager.SyncPendingMessagesAsync();
            }
            catch (Exception)
            {
            }
        }
    }
}
