/*
 * Gives the purchase journal access to entry and credit-note details by delegating to the two
 * stock repositories it receives. It also computes per-category totals directly on a DbContext.
 * CalculerTotauxAsync tracks no entities: it filters, groups on the server and returns one tuple
 * slot per category.
 */
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.JournalAchats
{
    public class JournalAchatsRepository
    {
        private readonly Stock.EntreesFournisseurs.EntreeFournisseurRepository _entreeRepo;
        private readonly Stock.Avoirs.AvoirRepository _avoirRepo;

        public JournalAchatsRepository(
            Stock.EntreesFournisseurs.EntreeFournisseurRepository entreeRepo,
            Stock.Avoirs.AvoirRepository avoirRepo)
        {
            _entreeRepo = entreeRepo;
            _avoirRepo = avoirRepo;
        }

        public Task<EntreeFournisseurSet> GetEntreeDetailAsync(int id)
            => _entreeRepo.GetEFJournalEntryDisplayedEntityByIdAsync(id);

        public Task<Stock.Avoirs.AvoirJournalEntry> GetAvoirDetailAsync(int id)
            => _avoirRepo.GetAvoirDetailAsync(id);

        /// <summary>
        /// Nombre et sommes (HT, TTC, net) des entrées, des avoirs et des remises financières
        /// qui répondent au filtre du journal ; null pour une catégorie sans pièce.
        /// </summary>
        public async Task<(TotauxCategorie? entree, TotauxCategorie? avoir, TotauxCategorie? remise)> CalculerTotauxAsync(
            System.Linq.Expressions.Expression<Func<EntreeSet, bool>>? predicate, Microsoft.EntityFrameworkCore.DbContext ctx)
        {
            var requete = ctx.Set<EntreeSet>().AsNoTracking().Where(e => e is EntreeFournisseurSet || e is EntreeAvoirSet);
            // A null predicate means no extra filter, so every entry and credit note is counted.
            if (predicate != null) requete = requete.Where(predicate);
            // The key puts any credit note under "Avoir", a supplier entry flagged
            // IsRemiseFinanciere under "RemiseFinanciere", and every other supplier entry under
            // "Entree".
            var groupes = await requete
                .GroupBy(e => e is EntreeAvoirSet ? "Avoir" : ((EntreeFournisseurSet)e).IsRemiseFinanciere ? "RemiseFinanciere" : "Entree")
                .Select(g => new { Cle = g.Key, Count = g.Count(), Ht = g.Sum(e => e.TotalHt), Ttc = g.Sum(e => e.TotalTtc), Net = g.Sum(e => e.TotalNet) })
                .ToListAsync();
            // Looks up the key among the groups already loaded into memory; FirstOrDefault on a
            // reference type gives null when the key is absent.
            TotauxCategorie? Lire(string cle) => groupes.Where(g => g.Cle == cle)
                .Select(g => new TotauxCategorie(g.Count, g.Ht, g.Ttc, g.Net)).FirstOrDefault();
            return (Lire("Entree"), Lire("Avoir"), Lire("RemiseFinanciere"));
        }
    }

    /// <summary>Nombre de pièces et leurs sommes pour une catégorie du journal des achats.</summary>
    public sealed record TotauxCategorie(int Count, decimal Ht, decimal Ttc, decimal Net);
}
