namespace Sync.Library.Models 
{
    /// <summary>
    /// Represents a request to synchronize entities of type T using primary key type TKey.
    /// </summary>
    public class SyncRequest<T, TKey> where T : class
    {
        /// <summary>
        /// Timestamp of the last successful sync watermark.
        /// </summary>
        public DateTime? LastSyncTime { get; set; }

        /// <summary>
        /// Client identifier for the sync session.
        /// </summary>
        public string ClientId { get; set; } = string.Empty;

        /// <summary>
        /// Maximum number of records to retrieve in a single batch.
        /// </summary>
        public int BatchSize { get; set; } = 100;

        /// <summary>
        /// Whether to include deleted entities in the sync.
        /// </summary>
        public bool IncludeDeleted { get; set; } = true;

        /// <summary>
        /// Optional list of specific entity types to include in the sync.
        /// </summary>
        public List<string>? EntityTypes { get; set; }

        /// <summary>
        /// Optional list of specific entity IDs to retrieve.
        /// </summary>
        public List<TKey>? EntityIds { get; set; }

        /// <summary>
        /// Cursor for pagination - last entity ID processed. Used as a tie-breaker
        /// when multiple entities share the same LastModified timestamp.
        /// </summary>
        public string? LastEntityIdCursor { get; set; }
    }

    /// <summary>
    /// Represents a request to synchronize entities of type T with default int primary key.
    /// </summary>
    public class SyncRequest<T> : SyncRequest<T, int> where T : class
    {
    }
}
