/*
 * Writes and reads inter-depot transfers for the transfer screen. Validating a transfer stores
 * each line together with two opposite stock transactions: stock leaves the source depot and
 * enters the destination depot. Cancelling writes the reverse pair for every stored line and flags
 * the transfer as cancelled. A read loads the transfer with its depots, lines, entry lines and
 * products. Each method opens its own context from the factory and disposes it before returning.
 * The transfer must already have a database Id before its lines are saved.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.TransfertsInterdepots
{
    public class TransfertInterdepotRepository : Repository<TransfertInterdepotSet>
    {
        public TransfertInterdepotRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory) { }

        /// <summary>
        /// Writes every line and its two stock movements inside one database transaction, so either
        /// all rows are stored or none are.
        /// </summary>
        public async Task SaveLignesAndTransactions(TransfertInterdepotSet transfert, IEnumerable<LigneTransfertDto> lignes)
        {
            using var context = _dbContextFactory.Invoke();
            // Disposing this transaction in the finally block without a commit, after any
            // exception, rolls back whatever was written.
            var tx = await context.Database.BeginTransactionAsync();
            try
            {
                // Existing lines mean this transfer was already validated; writing them again
                // would move the stock a second time, so the call throws and nothing is committed.
                if (await context.Set<LigneTransfertInterdepotSet>().AnyAsync(l => l.TransfertInterdepotSetId == transfert.Id))
                    throw new InvalidOperationException("Ce transfert a déjà été validé et ne peut plus être modifié.");

                // An empty sequence adds nothing and commits an empty transaction. For a line of 5
                // units from depot A to depot B, the loop writes −5 TRANSFER_OUT on A and +5
                // TRANSFER_IN on B, so the total stock of the lot is unchanged.
                foreach (var ligne in lignes)
                {
                    await context.Set<LigneTransfertInterdepotSet>().AddAsync(new LigneTransfertInterdepotSet
                    {
                        TransfertInterdepotSetId = transfert.Id,
                        LigneEntreeSetId = ligne.LigneEntreeSetId,
                        Qte = ligne.Qte
                    });

                    await context.Set<StockTransaction>().AddAsync(new StockTransaction
                    {
                        DepotSetId = transfert.DepotSourceId,
                        LigneEntreeId = ligne.LigneEntreeSetId,
                        Qte = -ligne.Qte,
                        LastModified = DateTime.Now,
                        StockTransactionType = StockTransactionType.TRANSFER_OUT
                    });

                    await context.Set<StockTransaction>().AddAsync(new StockTransaction
                    {
                        DepotSetId = transfert.DepotDestinationId,
                        LigneEntreeId = ligne.LigneEntreeSetId,
                        Qte = ligne.Qte,
                        LastModified = DateTime.Now,
                        StockTransactionType = StockTransactionType.TRANSFER_IN
                    });
                }

                // One SaveChanges sends all pending lines and transactions together, before the
                // commit.
                await context.SaveChangesAsync();
                await tx.CommitAsync();
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }

        /// <summary>
        /// Cancels a transfer by writing compensating stock transactions for its stored lines. The
        /// stored line rows are kept, and the transfer is marked cancelled with a timestamp.
        /// </summary>
        public async Task AnnulerTransfert(int transfertId)
        {
            using var context = _dbContextFactory.Invoke();
            var tx = await context.Database.BeginTransactionAsync();
            try
            {
                var transfert = await context.Set<TransfertInterdepotSet>()
                    .Include(t => t.Lignes)
                    .FirstOrDefaultAsync(t => t.Id == transfertId);

                // An unknown Id or a transfer that is already cancelled returns quietly. The
                // disposed transaction commits nothing, so a second cancellation never reverses
                // the stock twice.
                if (transfert == null || transfert.IsAnnule) return;

                // For a stored line of 5 units from A to B, this writes +5 TRANSFER_IN on A and −5
                // TRANSFER_OUT on B, which cancels the original pair.
                foreach (var ligne in transfert.Lignes)
                {
                    // Inverser le sens du transfert pour rétablir le stock
                    await context.Set<StockTransaction>().AddAsync(new StockTransaction
                    {
                        DepotSetId = transfert.DepotSourceId,
                        LigneEntreeId = ligne.LigneEntreeSetId,
                        Qte = ligne.Qte,           // Remet la qté dans le source
                        LastModified = DateTime.Now,
                        StockTransactionType = StockTransactionType.TRANSFER_IN
                    });

                    await context.Set<StockTransaction>().AddAsync(new StockTransaction
                    {
                        DepotSetId = transfert.DepotDestinationId,
                        LigneEntreeId = ligne.LigneEntreeSetId,
                        Qte = -ligne.Qte,          // Retire la qté du destination
                        LastModified = DateTime.Now,
                        StockTransactionType = StockTransactionType.TRANSFER_OUT
                    });
                }

                transfert.IsAnnule = true;
                transfert.DateAnnulation = DateTime.Now;
                context.Update(transfert);

                // The flag change and the reversing transactions are saved and committed together.
                await context.SaveChangesAsync();
                await tx.CommitAsync();
            }
            finally
            {
                await tx.DisposeAsync();
            }
        }

        /// <summary>
        /// Returns null when no transfer has this Id. The context is disposed before the caller
        /// uses the result, so everything the caller reads must come through this Include chain.
        /// </summary>
        public async Task<TransfertInterdepotSet?> GetWithLignesAsync(int id)
        {
            var context = _dbContextFactory.Invoke();
            try
            {
                return await context.Set<TransfertInterdepotSet>()
                    .Include(t => t.DepotSource)
                    .Include(t => t.DepotDestination)
                    .Include(t => t.Lignes)
                        .ThenInclude(l => l.LigneEntreeSet)
                        .ThenInclude(le => le.Produit)
                    .FirstOrDefaultAsync(t => t.Id == id);
            }
            finally
            {
                context.Dispose();
            }
        }
    }
}
