/*
 * Contract to read an optional authorized user id and to set it through an ISecurityService, with
 * a flag for exiting when not authenticated.
 */
namespace DalvoNo.Core.Security.Services
{
    public interface IIdentityVerificationService
    {
        Task<int?> GetAuthorizedUserIdAsync();

        Task SetAuthorizedUserIdAsync(ISecurityService securityService, bool exitIfNotAuthenticated);
    }
}
