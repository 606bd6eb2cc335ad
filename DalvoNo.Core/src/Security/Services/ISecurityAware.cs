/*
 * Contract for objects told through OnAccessRevoked which resource was denied.
 */
namespace DalvoNo.Core.Security.Services;

public interface ISecurityAware
{
    void OnAccessRevoked(string deniedResource);
}
