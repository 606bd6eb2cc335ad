using Sync.Library.Models;

namespace Sync.Library.Interfaces 
{
    /// <summary>
    /// Defines the contract for a synchronization API client.
    /// Implementations handle authentication and sync protocol details.
    /// </summary>
    public interface ISyncApiClient
    {
        /// <summary>
        /// Authenticates the client and obtains an authentication token.
        /// Must be called before making sync requests.
        /// </summary>
        /// <returns>
        /// Authentication token string that can be used for subsequent requests.
        /// </returns>
        Task<string> AuthenticateAsync();

        /// <summary>
        /// Retrieves entity changes from the server since the specified watermark.
        /// </summary>
        /// <typeparam name="T">The entity type to synchronize.</typeparam>
        /// <typeparam name="TKey">Primary key type of the entity.</typeparam>
        /// <param name="request">The sync request with time-based filtering and metadata.</param>
        /// <returns>The response containing changes and metadata.</returns>
        Task<SyncResponse<T, TKey>> GetChangesAsync<T, TKey>(SyncRequest<T, TKey> request) where T : class;

        /// <summary>
        /// Retrieves a specific entity by its ID from the server.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <typeparam name="TKey">Primary key type of the entity.</typeparam>
        /// <param name="id">The entity primary key value.</param>
        /// <returns>The entity if found, null otherwise.</returns>
        Task<T?> GetEntityByIdAsync<T, TKey>(TKey id) where T : class;

        /// <summary>
        /// Whether the client is currently authenticated with a valid token.
        /// </summary>
        bool IsAuthenticated { get; }

        /// <summary>
        /// Retrieves dependency metadata for an entity.
        /// </summary>
        /// <param name="entityType">Type of the entity (e.g., "Invoice").</param>
        /// <param name="entityId">ID of the entity.</param>
        /// <returns>List of dependencies where this entity depends on other entities.</returns>
        Task<List<EntityDependencyDto>> GetDependenciesAsync<TKey>(string entityType, TKey entityId);
    }
}
