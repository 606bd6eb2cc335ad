/*
 * Extends the generic EntreeAvoirSet repository with a read-only detail query that returns an
 * AvoirJournalEntry. The avoir and its supplier are read without tracking. A second query loads
 * the lines with their entry line and product, and the results are then copied into the flat
 * object.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using System.Linq;
using Prism.Ioc;
using DalvoNo.Core.Searching;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace DalvoNo.Modules.Stock.Avoirs
{
    public class AvoirRepository : Repository<EntreeAvoirSet>
    {
        public AvoirRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
        {
        }       

        public async Task<AvoirJournalEntry?> GetAvoirDetailAsync(int id)
        {
            // Each call opens its own context and disposes it when the method returns, so both
            // queries must finish inside this method.
            using var context = _dbContextFactory.Invoke();

            // On charge l'entrée complète avec ses lignes
            var entree = await context.Set<EntreeAvoirSet>()
                .Include(a => a.Fournisseur)
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == id);

            // Returns null for an unknown id, and no line query is run.
            if (entree == null) return null;

            // On projette dans notre DTO
            var detail = new AvoirJournalEntry
            {
                Id = entree.Id,
                DateEntree = entree.DateEntree,
                Numero = entree.Numero,
                NomFournisseur = entree.Fournisseur?.Nom ?? "N/A",
                TypeEntree = entree.TypeEntree,
                TotalHt = entree.TotalHt,
                TotalTtc = entree.TotalTtc,
                TotalRemise = entree.TotalRemise,
                TotalNet = entree.TotalNet,
                // On reprend les lignes de l'avoir
                LigneAvoirSets = await context.Set<LigneAvoirSet>().Include(l => l.LigneEntreeSet).ThenInclude(le => le.Produit).AsNoTracking().Where(l => l.EntreeAvoirSetId == id).ToListAsync()
            };

            return detail;
        }
    }
}
