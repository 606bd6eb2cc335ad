using Sync.Library.Models;

namespace Sync.Library.Interfaces
{
    /// <summary>
    /// Holder for progress events during sync operations.
    /// Subscribe to <see cref="ProgressChanged"/> to receive status updates
    /// from scheduled background syncs or manual sync calls.
    /// </summary>
    public interface ISyncProgressReporter
    {
        /// <summary>
        /// A single shared reporter lets handlers receive events from both manual and background
        /// syncs; IsManual tells them apart.
        /// </summary>
        event EventHandler<SyncProgressEventArgs>? ProgressChanged;
        /// <summary>
        /// Implementations are expected to return promptly, since reporting happens inline during a
        /// sync.
        /// </summary>
        void Report(SyncProgressEventArgs args);
    }
}
