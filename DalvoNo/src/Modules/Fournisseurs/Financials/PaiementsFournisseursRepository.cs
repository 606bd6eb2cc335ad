/*
 * Reads supplier payments for the paged grid. One method returns a filtered page with supplier,
 * account and employee loaded, and the other counts the rows that match the same filter. Each
 * opens a fresh context and disposes it on return.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Fournisseurs.Financials
{
    public class PaiementsFournisseursRepository : Repository<PaiementFournisseurSet>
    {
        public PaiementsFournisseursRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory) { }

        public async Task<List<PaiementFournisseurSet>> GetPageAsync(
            Expression<Func<PaiementFournisseurSet, bool>> predicate,
            int pageIndex,
            int pageSize)
        {
            using var context = _dbContextFactory();

            // Rows come newest payment date first, with ties broken by descending Id so page
            // boundaries stay stable. pageIndex is zero-based, so pageIndex 2 with pageSize 20
            // skips 40 rows and returns rows 41 to 60.
            return await context.Set<PaiementFournisseurSet>()
                .Include(p => p.Fournisseur)
                .Include(p => p.Compte)
                .Include(p => p.EmployeSet)
                .AsNoTracking()
                .Where(predicate)
                .OrderByDescending(p => p.DatePaiement)
                .ThenByDescending(p => p.Id)
                .Skip(pageIndex * pageSize)
                .Take(pageSize)
                .ToListAsync();
        }

        public async Task<int> GetCountAsync(Expression<Func<PaiementFournisseurSet, bool>> predicate)
        {
            using var context = _dbContextFactory();
            return await context.Set<PaiementFournisseurSet>().Where(predicate).CountAsync();
        }
    }
}
