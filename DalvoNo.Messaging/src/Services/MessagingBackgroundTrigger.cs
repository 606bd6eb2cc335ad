/*
 * Runs SyncPendingMessagesAsync every 30 seconds on a thread-pool task until Stop is called; the
 * first run comes after one full interval.
 */
using DalvoNo.Messaging.Core;

namespace DalvoNo.Messaging.Services;

public class MessagingBackgroundTrigger : IMessagingBackgroundTrigger
{
    private readonly IMessagingManager _messagingManager;
    private readonly CancellationTokenSource _cts = new();
    private readonly TimeSpan _syncInterval = TimeSpan.FromSeconds(30);

    public MessagingBackgroundTrigger(IMessagingManager messagingManager)
    {
        _messagingManager = messagingManager;
    }

    public void Start()
    {
        // Démarre une tâche de fond asynchrone
        _ = Task.Run(() => ExecuteAsync(_cts.Token));
    }

    public void Stop()
    {
        // Cancelling makes WaitForNextTickAsync throw OperationCanceledException, which ends the
        // task; Start does not observe it.
        _cts.Cancel();
    }

    private async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(_syncInterval);

        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // Sync errors are swallowed so the loop keeps ticking.
                await _messagingManager.SyncPendingMessagesAsync();
            }
            catch
            {
            }
        }
    }
}
