namespace Sync.Library.Models 
{
    /// <summary>
    /// Represents the type of change made to an entity.
    /// </summary>
    public enum ChangeType
    {
        /// <summary>
        /// Entity was created.
        /// </summary>
        Created,

        /// <summary>
        /// Entity was updated.
        /// </summary>
        Updated,

        /// <summary>
        /// Entity was deleted.
        /// </summary>
        Deleted
    }
}
