namespace Sync.Library.Models
{
    /// <summary>
    /// Represents a dependency relationship between entities for sync ordering.
    /// </summary>
    public class EntityDependencyDto
    {
        /// <summary>
        /// Type of the parent entity (foreign entity).
        /// </summary>
        public string ParentEntityType { get; set; } = string.Empty;

        /// <summary>
        /// ID of the parent entity.
        /// </summary>
        public int ParentEntityId { get; set; }

        /// <summary>
        /// Name of the navigation property that establishes the relationship.
        /// </summary>
        public string? PropertyName { get; set; }
    }
}
