using System.Collections.Generic;

namespace Sync.Library.Configuration
{
    /// <summary>
    /// Configuration options for the sync manager.
    /// </summary>
    public class SyncOptions
    {
        /// <summary>
        /// Base URL of the sync API server.
        /// E.g., "https://localhost:44341"
        /// </summary>
        public string ApiUrl { get; set; } = string.Empty;

        /// <summary>
        /// Unique identifier for this client/device.
        /// Used to track sync status across multiple clients.
        /// </summary>
        public string ClientId { get; set; } = string.Empty;

        /// <summary>
        /// Username for API authentication.
        /// </summary>
        public string Username { get; set; } = string.Empty;

        /// <summary>
        /// Password for API authentication.
        /// </summary>
        public string Password { get; set; } = string.Empty;

        /// <summary>
        /// Interval in seconds for automatic sync.
        /// Default is 30 seconds.
        /// </summary>
        public int SyncIntervalSeconds { get; set; } = 30;

        /// <summary>
        /// Maximum number of records to retrieve per batch.
        /// Default is 100.
        /// </summary>
        public int BatchSize { get; set; } = 100;

        /// <summary>
        /// Whether to enable automatic background sync.
        /// </summary>
        public bool EnableAutoSync { get; set; } = true;

        /// <summary>
        /// Number of retries for failed sync operations.
        /// </summary>
        public int RetryCount { get; set; } = 3;

        /// <summary>
        /// Retry delay in seconds between attempts.
        /// </summary>
        public int RetryDelaySeconds { get; set; } = 5;

        /// <summary>
        /// Whether to include deleted entities in sync operations.
        /// </summary>
        public bool IncludeDeleted { get; set; } = true;

        /// <summary>
        /// HTTP request timeout in seconds.
        /// </summary>
        public int RequestTimeoutSeconds { get; set; } = 30;

        /// <summary>
        /// Safety overlap subtracted from the stored watermark before a sync call.
        /// Re-pulling a few minutes of already-seen records is far cheaper than
        /// missing one. Only used to NARROW this run; the stored watermark is
        /// never rewritten from it.
        /// Set to <see cref="TimeSpan.Zero"/> to disable.
        /// </summary>
        public TimeSpan WatermarkOverlap { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Optional list of entity names to synchronize.
        /// Use short entity names (e.g. "Offer", "Invoice"). Fully-qualified names also work.
        /// If empty, all entities enabled by the host application will be synced.
        /// </summary>
        public List<string> EntityTypes { get; set; } = new();

        /// <summary>
        /// Maps local CLR entity type names to the sync server logical entity names.
        /// Example: local "Offer" -> remote "OfferProduct".
        /// </summary>
        public Dictionary<string, string> EntityNameMappings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps local CLR type names and property names to serialized member names.
        /// Use this to mirror remote field naming without changing local entity classes.
        /// Example: "Offer" -> { "Guid" : "OfferGuid" }.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> PropertyNameMappings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Enables or disables detailed logging of sync operations.
        /// </summary>
        public bool EnableDetailedLogging { get; set; } = false;
    }
}
