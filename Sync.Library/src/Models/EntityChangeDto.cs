namespace Sync.Library.Models
{
    /// <summary>
    /// Represents a change to an entity, including the entity data and change type.
    /// </summary>
    /// <typeparam name="T">The type of entity being changed.</typeparam>
    /// <typeparam name="TKey">Primary key type of the entity.</typeparam>
    public class EntityChangeDto<T, TKey> where T : class
    {
        /// <summary>
        /// Type identifier for the entity.
        /// </summary>
        public string EntityType { get; set; } = string.Empty;

        /// <summary>
        /// Entity data.
        /// </summary>
        public T? Entity { get; set; }

        /// <summary>
        /// Entity identifier.
        /// </summary>
        public TKey EntityId { get; set; }

        /// <summary>
        /// Type of change: Created, Updated, or Deleted.
        /// </summary>
        public ChangeType ChangeType { get; set; }

        /// <summary>
        /// Timestamp of the change.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Version number of the entity for conflict detection.
        /// </summary>
        public long Version { get; set; }

        /// <summary>
        /// List of dependencies for this entity.
        /// </summary>
        public List<EntityDependencyDto>? Dependencies { get; set; }
    }

    /// <summary>
    /// Represents an entity change with default int primary key.
    /// </summary>
    public class EntityChangeDto<T> : EntityChangeDto<T, int> where T : class
    {
    }
}
