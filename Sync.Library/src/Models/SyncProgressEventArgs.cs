/*
 * Describes one progress notification: SyncPhase marks where a sync cycle stands, and the args
 * carry counts and the per-entity outcome, with Success true and ErrorKind None unless set.
 */
namespace Sync.Library.Models
{
    public enum SyncPhase
    {
        Idle,
        CycleStarted,
        EntityStarted,
        EntityCompleted,
        CycleCompleted
    }

    public class SyncProgressEventArgs : EventArgs
    {
        public SyncPhase Phase { get; init; }
        public string? EntityType { get; init; }
        public int CompletedCount { get; init; }
        public int TotalCount { get; init; }
        public int EntitiesCreated { get; init; }
        public int EntitiesUpdated { get; init; }
        public int EntitiesDeleted { get; init; }
        public bool Success { get; init; } = true;
        public string? ErrorMessage { get; init; }
        public SyncErrorKind ErrorKind { get; init; } = SyncErrorKind.None;
        public bool IsManual { get; init; }
        /// <summary>
        /// Captured when the instance is created, not when a subscriber reads it.
        /// </summary>
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    }
}
