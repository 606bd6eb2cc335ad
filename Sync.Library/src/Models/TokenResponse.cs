namespace Sync.Library.Models
{
    /// <summary>
    /// Response model containing the authentication token.
    /// </summary>
    public class TokenResponse
    {
        /// <summary>
        /// JWT token for API authentication.
        /// </summary>
        public string Token { get; set; } = string.Empty;

        /// <summary>
        /// Token type.
        /// </summary>
        public string TokenType { get; set; } = string.Empty;

        /// <summary>
        /// Token expiration time in seconds.
        /// </summary>
        public int ExpiresIn { get; set; }
    }
}
