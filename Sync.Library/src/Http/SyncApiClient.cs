/*
 * Wraps the sync REST API behind a token-authenticated HttpClient whose base address and timeout
 * come from SyncOptions. Each public data call first runs EnsureAuthenticatedAsync, which logs in
 * again only when the cached token is missing or past its stored expiry. It then builds a URL from
 * the entity name resolved through EntityNameMappings. Request and response bodies for changes,
 * entities and tokens go through one shared JsonSerializerOptions whose resolver renames
 * properties per PropertyNameMappings. The token, its expiry and the Authorization header are
 * state shared by every call on one instance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sync.Library.Configuration;
using Sync.Library.Interfaces;
using Sync.Library.Models;

namespace Sync.Library.Http
{
    /// <summary>
    /// JSON-based API client that performs sync calls and authentication against the backend.
    /// </summary>
    public class SyncApiClient : ISyncApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly SyncOptions _options;
        private readonly ILogger<SyncApiClient> _logger;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Set together with _tokenExpiration only after a successful login; IsAuthenticated needs
        /// both to be current.
        /// </summary>
        private string? _authToken;
        private DateTime _tokenExpiration;

        /// <summary>
        /// Gets a value indicating whether the client is currently authenticated with a non-expired token.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(_authToken) && DateTime.UtcNow < _tokenExpiration;

        /// <summary>
        /// Creates a new instance of the sync API client.
        /// </summary>
        /// <param name="httpClient">Typed HTTP client.</param>
        /// <param name="options">Sync configuration options.</param>
        /// <param name="logger">Logger instance.</param>
        public SyncApiClient(
            HttpClient httpClient,
            IOptions<SyncOptions> options,
            ILogger<SyncApiClient> logger)
        {
            _httpClient = httpClient;
            _options = options.Value;
            _logger = logger;

            // The Uri constructor throws for an empty or relative ApiUrl, so the options must hold
            // an absolute URL before this client is created.
            _httpClient.BaseAddress = new Uri(_options.ApiUrl);
            _httpClient.Timeout = TimeSpan.FromSeconds(_options.RequestTimeoutSeconds);
            // Web defaults give camelCase names and case-insensitive reading; the modifier runs
            // when metadata for a type is first built, and the options instance caches that
            // result.
            _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                NumberHandling = JsonNumberHandling.AllowReadingFromString,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver
                {
                    Modifiers = { ApplyPropertyNameMappings }
                }
            };
        }

        /// <summary>
        /// Authenticates the current client and refreshes the JWT token used for API requests.
        /// </summary>
        /// <returns>JWT token string returned by the server.</returns>
        public async Task<string> AuthenticateAsync()
        {
            try
            {
                var loginRequest = new LoginRequest
                {
                    Username = _options.Username,
                    Password = _options.Password
                };

                // Credentials come straight from SyncOptions; a non-success status throws, and the
                // catch below logs and rethrows it.
                var response = await _httpClient.PostAsJsonAsync("/api/auth/token", loginRequest, _jsonOptions);
                response.EnsureSuccessStatusCode();

                var tokenResponse = await response.Content.ReadFromJsonAsync<TokenResponse>(_jsonOptions);
                // A missing or empty token counts as failure even with a 2xx status, so no blank
                // header is installed.
                if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.Token))
                {
                    throw new InvalidOperationException("Failed to retrieve authentication token");
                }

                _authToken = tokenResponse.Token;
                // With ExpiresIn 3600 the token counts as valid for 3540 seconds; an ExpiresIn of
                // 60 or less gives an expiry already past, so the next call logs in again.
                _tokenExpiration = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn - 60); // Refresh 1 minute before expiration

                // Falls back to the Bearer scheme when the server sends no token type.
                var scheme = string.IsNullOrEmpty(tokenResponse.TokenType) ? "Bearer" : tokenResponse.TokenType;
                // Setting the default header makes every later request from this HttpClient carry
                // the token, including the GET calls below.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(scheme, _authToken);

                _logger.LogInformation("Successfully authenticated user {Username}", _options.Username);
                return _authToken;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Authentication failed for user {Username}", _options.Username);
                throw;
            }
        }

        /// <summary>
        /// Retrieves changes for an entity type and validates authentication first.
        /// </summary>
        /// <typeparam name="T">Entity type.</typeparam>
        /// <typeparam name="TKey">Primary key type of the entity.</typeparam>
        /// <param name="request">Sync parameters.</param>
        /// <returns>The list of changes from the server.</returns>
        public async Task<SyncResponse<T, TKey>> GetChangesAsync<T, TKey>(SyncRequest<T, TKey> request) where T : class
        {
            // Runs outside the try, so a login failure propagates without the "Failed to get
            // changes" log.
            await EnsureAuthenticatedAsync();

            try
            {
                var entityName = GetEntityName<T>();
                // The request is posted with the same mapped options; with a mapping from "Offer"
                // to "OfferProduct" this goes to /api/sync/OfferProduct/changes.
                var response = await _httpClient.PostAsJsonAsync($"/api/sync/{entityName}/changes", request, _jsonOptions);
                response.EnsureSuccessStatusCode();

                var syncResponse = await response.Content.ReadFromJsonAsync<SyncResponse<T, TKey>>(_jsonOptions);
                // A JSON body of null is turned into an exception rather than an empty response.
                if (syncResponse == null)
                {
                    throw new InvalidOperationException("Failed to deserialize sync response");
                }

                // Capture the server's Date header for watermark anchoring
                syncResponse.ServerDateUtc = response.Headers.Date?.UtcDateTime;

                if (_options.EnableDetailedLogging)
                {
                    _logger.LogInformation("Retrieved {Count} changes for {EntityType}", syncResponse.Changes.Count, typeof(T).Name);
                }

                // ServerDateUtc is null when the response has no Date header; the property is
                // ignored by JSON, so the header is its only source.
                return syncResponse;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get changes for {EntityType}", typeof(T).Name);
                throw;
            }
        }
        /// <summary>
        /// Retrieves a single entity by its identifier.
        /// </summary>
        /// <typeparam name="T">Entity type.</typeparam>
        /// <typeparam name="TKey">Primary key type of the entity.</typeparam>
        /// <param name="id">Entity identifier.</param>
        /// <returns>The entity with the specified ID, or null if not found.</returns>
        public async Task<T?> GetEntityByIdAsync<T, TKey>(TKey id) where T : class
        {
            await EnsureAuthenticatedAsync();

            try
            {
                var entityName = GetEntityName<T>();
                var response = await _httpClient.GetAsync($"/api/sync/{entityName}/{id}");

                // A 404 is the only status turned into a null result; any other failure is logged
                // and rethrown.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<T>(_jsonOptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get entity {EntityType} with ID {Id}", typeof(T).Name, id);
                throw;
            }
        }
        /// <summary>
        /// Retrieves the dependency graph for a given entity instance.
        /// </summary>
        /// <param name="entityType">Entity type name.</param>
        /// <param name="entityId">Entity identifier.</param>
        /// <returns>List of dependency descriptors.</returns>
        public async Task<List<EntityDependencyDto>> GetDependenciesAsync<TKey>(string entityType, TKey entityId)
        {
            // Authentication runs outside the try, so unlike the request below a login failure
            // still throws here.
            await EnsureAuthenticatedAsync();

            try
            {
                // Only the text after the last dot is mapped, so "App.Models.Invoice" and
                // "Invoice" reach the same endpoint.
                var resolvedType = ResolveEntityName(entityType.Split('.').Last());
                var response = await _httpClient.GetAsync($"/api/sync/{resolvedType}/{entityId}/dependencies");
                response.EnsureSuccessStatusCode();

                var dependencies = await response.Content.ReadFromJsonAsync<List<EntityDependencyDto>>(_jsonOptions);
                return dependencies ?? new List<EntityDependencyDto>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get dependencies for {EntityType} {EntityId}", entityType, entityId);
                // Request, status and parsing failures are logged and yield an empty list, the
                // same value a null body gives.
                return new List<EntityDependencyDto>();
            }
        }
        /// <summary>
        /// Logs in when the token is missing or its stored expiry has passed; otherwise the
        /// existing header is reused.
        /// </summary>
        private async Task EnsureAuthenticatedAsync()
        {
            if (!IsAuthenticated)
            {
                await AuthenticateAsync();
            }
        }

        private string GetEntityName<T>()
        {
            var clrName = typeof(T).Name;
            return ResolveEntityName(clrName);
        }

        /// <summary>
        /// The lookup uses the dictionary's comparer, case-insensitive by default; a missing, empty
        /// or whitespace mapping keeps the local name.
        /// </summary>
        private string ResolveEntityName(string localTypeName)
        {
            if (_options.EntityNameMappings.TryGetValue(localTypeName, out var remoteName)
                && !string.IsNullOrWhiteSpace(remoteName))
            {
                return remoteName;
            }

            return localTypeName;
        }

        /// <summary>
        /// Resolver modifier that renames JSON properties of object types whose short CLR name has
        /// an entry in PropertyNameMappings; collections, primitives and unmapped types keep
        /// default names.
        /// </summary>
        private void ApplyPropertyNameMappings(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }

            if (_options.PropertyNameMappings.Count == 0)
            {
                return;
            }

            // Keyed by Type.Name, so two types with the same name in different namespaces share
            // one mapping.
            if (!_options.PropertyNameMappings.TryGetValue(typeInfo.Type.Name, out var memberMappings) || memberMappings.Count == 0)
            {
                return;
            }

            foreach (var property in typeInfo.Properties)
            {
                // Matches on the CLR member name rather than property.Name, which is already
                // camel-cased, so mapping keys are written as declared, such as "Guid".
                var memberName = (property.AttributeProvider as MemberInfo)?.Name ?? property.Name;
                if (memberMappings.TryGetValue(memberName, out var serializedName) && !string.IsNullOrWhiteSpace(serializedName))
                {
                    // The new name applies to writing and reading; with "Offer" -> { "Guid" :
                    // "OfferGuid" } the Guid property travels as "OfferGuid" instead of "guid".
                    property.Name = serializedName;
                }
            }
        }
    }
}
