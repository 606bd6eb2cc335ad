/*
 * Contract returning a user's role ids, queried through a caller-supplied EF Core DbContext.
 */
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Core.Security.Services;

public interface ISecurityRoleProvider
{
    Task<IEnumerable<int>> GetRoleIdsForUserAsync(DbContext db, int userId);
}
