namespace Sync.Library.Interfaces
{
    /// <summary>
    /// Represents an entity that can be synchronized with the remote server.
    /// Must be implemented by all entities that need offline sync capability.
    /// </summary>
    /// <typeparam name="TKey">Primary key type of the entity.</typeparam>
    public interface ISyncEntity<TKey>
    {
        /// <summary>
        /// Primary key of the entity (used to uniquely identify records in both local and remote databases).
        /// </summary>
        TKey Id { get; set; }

        /// <summary>
        /// Timestamp of the last modification to this entity.
        /// Used to track what has changed since last sync.
        /// </summary>
        DateTime LastModified { get; set; }

        /// <summary>
        /// Flag indicating whether this entity has been marked for deletion.
        /// Deleted entities are kept in the database with this flag set to true
        /// until they are synchronized with the server.
        /// </summary>
        bool IsDeleted { get; set; }

        /// <summary>
        /// Version number for optimistic concurrency control.
        /// Incremented on each update to detect conflicts during sync.
        /// </summary>
        long Version { get; set; }

        /// <summary>
        /// Flag indicating whether this entity has been synchronized since its creation / last
        /// modification on the device.
        /// </summary>
        bool IsSync { get; set; }
    }
}
