using System.Text.Json.Serialization;

namespace Sync.Library.Models
{
    /// <summary>
    /// Represents the response from a sync operation, containing the changes and metadata.
    /// </summary>
    /// <typeparam name="T">The type of entity being synchronized.</typeparam>
    /// <typeparam name="TKey">Primary key type of the entity.</typeparam>
    public class SyncResponse<T, TKey> where T : class
    {
        /// <summary>
        /// List of entity changes to apply.
        /// </summary>
        public List<EntityChangeDto<T, TKey>> Changes { get; set; } = new();

        /// <summary>
        /// Timestamp of the server when the sync was performed.
        /// </summary>
        public DateTime ServerTimestamp { get; set; }

        /// <summary>
        /// Whether there are more changes available that were beyond the batch size.
        /// </summary>
        public bool HasMoreChanges { get; set; }

        /// <summary>
        /// Total number of changes available (including those in this response).
        /// </summary>
        public int TotalChanges { get; set; }

        /// <summary>
        /// Number of batches in which changes were split.
        /// </summary>
        public int BatchCount { get; set; }

        /// <summary>
        /// Whether the sync operation was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if sync failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Cursor for pagination - last entity ID processed.
        /// </summary>
        public string? LastEntityIdCursor { get; set; }

        /// <summary>
        /// Server's date captured from the Date header HTTP response (when available).
        /// Used as the normal watermark anchor to avoid client clock skew problems.
        /// </summary>
        [JsonIgnore]
        public DateTime? ServerDateUtc { get; set; }
    }

    /// <summary>
    /// Represents the response from a sync operation with default int primary key.
    /// </summary>
    public class SyncResponse<T> : SyncResponse<T, int> where T : class
    {
    }
}
