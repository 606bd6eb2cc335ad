using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// Rôle d'un employé pour le service de sécurité : celui de sa fiche (aucun s'il n'en a pas).
	/// </summary>
	public class EmployeRoleProvider : ISecurityRoleProvider
    {
        public async Task<IEnumerable<int>> GetRoleIdsForUserAsync(DbContext db, int userId) =>
            await db.Set<EmployeSet>().AsNoTracking()
                .Where(e => e.Id == userId && e.RoleId != null)
                .Select(e => e.RoleId!.Value)
                .ToListAsync();
    }
}
