/*
 * Raises ProgressChanged synchronously on the reporting thread for each Report call; with no
 * subscribers the report is dropped.
 */
using Sync.Library.Interfaces;
using Sync.Library.Models;

namespace Sync.Library.Services
{
    public class SyncProgressReporter : ISyncProgressReporter
    {
        public event EventHandler<SyncProgressEventArgs>? ProgressChanged;

        public void Report(SyncProgressEventArgs args)
        {
            ProgressChanged?.Invoke(this, args);
        }
    }
}
