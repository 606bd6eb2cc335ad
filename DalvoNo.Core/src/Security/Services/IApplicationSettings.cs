/*
 * Settings contract holding a read-write IsMultiUserMode flag.
 */
namespace DalvoNo.Core.Security.Services;

public interface IApplicationSettings
{
    bool IsMultiUserMode { get; set; }
}
