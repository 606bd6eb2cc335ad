/*
 * Contract for types carrying a settable, optional integer UserId.
 */
namespace DalvoNo.Core.Abstractions;

public interface IUserTracable
{
    int? UserId { get; set; }
}
