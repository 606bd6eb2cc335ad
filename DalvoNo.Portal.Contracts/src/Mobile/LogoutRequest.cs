/*
 * Immutable positional record carrying one refresh token string, compared by value.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record LogoutRequest(string RefreshToken);
