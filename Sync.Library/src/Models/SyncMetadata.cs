using System.ComponentModel.DataAnnotations;

namespace Sync.Library.Models 
{
    /// <summary>
    /// Stores synchronization metadata for entities that are accessed offline.
    /// This table helps track the last synchronization time for each entity type.
    /// </summary>
    public class SyncMetadata
    {
        /// <summary>
        /// Primary key, unique identifier for the metadata record.
        /// </summary>
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Name of the entity type that is being synchronized.
        /// E.g., "Offer", "Invoice", etc.
        /// </summary>
        [Required]
        [MaxLength(500)]
        public string EntityType { get; set; } = string.Empty;

        /// <summary>
        /// Unique identifier for the client/device performing the sync.
        /// Used to track sync status across multiple clients.
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string ClientId { get; set; } = string.Empty;

        /// <summary>
        /// Timestamp of the last successful synchronization for this entity type and client.
        /// Null if never synchronized.
        /// </summary>
        public DateTime? LastSyncTime { get; set; }

        /// <summary>
        /// Timestamp of the last attempted synchronization.
        /// Used for debugging and tracking sync attempt frequency.
        /// </summary>
        public DateTime? LastAttemptTime { get; set; }

        /// <summary>
        /// Status of the last synchronization attempt: "Success", "Failed", "Partial".
        /// </summary>
        [MaxLength(50)]
        public string? LastSyncStatus { get; set; }

        /// <summary>
        /// Error message from the last failed sync attempt.
        /// </summary>
        [MaxLength(2000)]
        public string? LastError { get; set; }
    }
}
