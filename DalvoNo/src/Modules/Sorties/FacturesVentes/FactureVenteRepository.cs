/*
 * Assigns yearly invoice numbers to sales invoices and reads invoices back with their sale, lines
 * and client. Each method opens its own context from the injected factory and disposes it before
 * returning. Reads use AsNoTracking, so the entities they return are detached and changes to them
 * need a new context to be saved. Numbering reads the year's highest order number and inserts the
 * new invoice inside one serializable transaction.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
namespace DalvoNo.Modules.Sorties.FacturesVentes
{
    public class FactureVenteRepository : Repository<FactureVenteSet>
    {
        public FactureVenteRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
        {
        }

        public async Task<FactureVenteSet> ValiderNouveauAsync(FactureVenteSet facture)
        {
            using var context = _dbContextFactory();
            // Serializable isolation holds the year's range from the max read through the insert,
            // so a concurrent insert for the same year cannot slip in between the two.
            using var tx = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

            // The year comes from the local clock, so order numbers restart at 1 each calendar
            // year.
            int annee = DateTime.Now.Year;
            var maxNum = await context.Set<FactureVenteSet>()
                .Where(f => f.Annee == annee)
                .Select(f => (int?)f.NumeroOrdre)
                .MaxAsync();

            facture.Annee = annee;
            facture.NumeroOrdre = maxNum.GetValueOrDefault() + 1;
            // D4 pads to four digits: with a maximum of 41 the order number is 42 and the suffix
            // "0042"; from 10000 on the suffix grows past four digits.
            facture.NumeroFacture = $"F-{annee}-{facture.NumeroOrdre:D4}";

            await context.AddAsync(facture);
            await context.SaveChangesAsync();
            // If SaveChangesAsync throws, the transaction is disposed without a commit and rolls
            // back.
            await tx.CommitAsync();
            return facture;
        }

        public async Task<bool> ExisteDejaAsync(int sortieVenteLibreId)
        {
            // Reports whether any invoice already points to this sale.
            return await AnyAsync(f => f.SortieVenteLibreId == sortieVenteLibreId);
        }

        public async Task<FactureVenteSet?> GetBySortieAsync(int sortieVenteLibreId) {
            using var context = _dbContextFactory();
            // Returns the first matching invoice with its product, service and preparation lines
            // plus client, or null.
            return await context.Set<FactureVenteSet>()
                .AsNoTracking()
                .Include(f => f.SortieVenteLibre)
                    .ThenInclude(v => v.LigneSortieSets)
                        .ThenInclude(l => l.LigneEntreesSet)
                            .ThenInclude(le => le.Produit)
                .Include(f => f.SortieVenteLibre)
                    .ThenInclude(v => v.LigneServices)
                        .ThenInclude(ls => ls.ServicePharmacie)
                .Include(f => f.SortieVenteLibre)
                    .ThenInclude(v => v.LignesPreparation)
                        .ThenInclude(lp => lp.Preparation)
                .Include(f => f.ClientSet)
                .Where(f => f.SortieVenteLibreId == sortieVenteLibreId)
                .FirstOrDefaultAsync();
        }

        public async Task<FactureVenteSet?> GetByIdFullAsync(int factureId)
        {
            using var context = _dbContextFactory();
            return await context.Set<FactureVenteSet>()
                .AsNoTracking()
                .Include(f => f.SortieVenteLibre)
                    .ThenInclude(v => v.LigneSortieSets)
                        .ThenInclude(l => l.LigneEntreesSet)
                            .ThenInclude(le => le.Produit)
                .Include(f => f.SortieVenteLibre)
                    .ThenInclude(v => v.LigneServices)
                        .ThenInclude(ls => ls.ServicePharmacie)
                .Include(f => f.SortieVenteLibre)
                    .ThenInclude(v => v.LignesPreparation)
                        .ThenInclude(lp => lp.Preparation)
                .Include(f => f.ClientSet)
                .Where(f => f.Id == factureId)
                .FirstOrDefaultAsync();
        }

        public async Task MarkAsImprimeeAsync(int factureId)
        {
            using var context = _dbContextFactory();
            var facture = await context.Set<FactureVenteSet>().FindAsync(factureId);
            // An unknown id is ignored silently.
            if (facture == null) return;
            facture.IsImprimee = true;
            facture.DateImpression = DateTime.Now;
            await context.SaveChangesAsync();
        }

        public async Task<SortieVenteLibreSet?> GetVenteLibreWithLignesAsync(int sortieId)
        {
            using var context = _dbContextFactory();
            // Loads service and preparation lines without their ServicePharmacie or Preparation,
            // unlike the invoice queries.
            return await context.Set<SortieVenteLibreSet>()
                .AsNoTracking()
            .Include(v => v.LigneSortieSets)
                .ThenInclude(l => l.LigneEntreesSet)
                    .ThenInclude(le => le.Produit)
            .Include(v => v.LigneServices)
            .Include(v => v.LignesPreparation)
            .Where(v => v.Id == sortieId)
            .FirstOrDefaultAsync();
        }
    }
}
