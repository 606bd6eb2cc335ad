/*
 * EF Core save interceptor that runs before both synchronous and asynchronous saves. It writes the
 * security service's current user id into EmployeSetId on newly added tracked IEmployeTracable
 * entities whose id is still null. Modified and deleted entries are left unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// Interceptor EF : à chaque SaveChanges, tag les entités IEmployeTracable
	/// avec l'id de l'employé actif (null si mode admin / solo).
	/// </summary>
	public class EmployeStampInterceptor : SaveChangesInterceptor
    {
        private readonly ISecurityService _security;

        public EmployeStampInterceptor(ISecurityService security)
        {
            _security = security;
        }

        private void Stamp(DbContext context)
        {
            if (context == null)
                return;

            foreach (var entry in context.ChangeTracker.Entries<IEmployeTracable>())
            {
                // Only Added entries are stamped, so editing an existing record never rewrites its
                // employee. A null CurrentUserId, as in an admin session, leaves the field null.
                if (entry.State != EntityState.Added)
                    continue;

                // Ne pas écraser si l'utilisateur a déjà explicitement choisi un id
                if (entry.Entity.EmployeSetId == null)
                    entry.Entity.EmployeSetId = _security.CurrentUserId;
            }
        }

        public override InterceptionResult<int> SavingChanges(
            DbContextEventData eventData,
            InterceptionResult<int> result)
        {
            // Stamping runs before base so the ids are set when EF builds its commands.
            Stamp(eventData.Context);
            return base.SavingChanges(eventData, result);
        }

        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
            DbContextEventData eventData,
            InterceptionResult<int> result,
            CancellationToken cancellationToken = default)
        {
            Stamp(eventData.Context);
            return base.SavingChangesAsync(eventData, result, cancellationToken);
        }
    }
}
