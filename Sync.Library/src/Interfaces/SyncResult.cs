using Sync.Library.Models;

namespace Sync.Library.Interfaces
{
    /// <summary>
    /// Counts stay zero when a sync fails before applying changes.
    /// </summary>
    public class SyncResult
    {
        public bool Success { get; set; }
        public int EntitiesCreated { get; set; }
        public int EntitiesUpdated { get; set; }
        public int EntitiesDeleted { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Categorised failure reason. <see cref="SyncErrorKind.None"/> when success;
        /// a connectivity kind when the failure was caused by being unable to reach
        /// the sync server. Lets UI distinguish "no Internet" from other errors.
        /// </summary>
        public SyncErrorKind ErrorKind { get; set; } = SyncErrorKind.None;
        /// <summary>
        /// Left at its default unless the producer sets it, as in the failure results built by
        /// SyncManager.
        /// </summary>
        public DateTime SyncTimestamp { get; set; }
    }
}
