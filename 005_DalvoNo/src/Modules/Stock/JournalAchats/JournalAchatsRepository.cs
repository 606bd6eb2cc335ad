using System.Threading.Tasks;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.JournalAchats
{
    /// <summary>
    /// Thin facade over the entry and avoir repositories, so the journal reads details of both
    /// through one dependency.
    /// </summary>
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

        /// <summary>
        /// Read the detail from the repository matching the row's Category.
        /// </summary>
        public Task<EntreeFournisseurSet> GetEntreeDetailAsync(int id)
            => _entreeRepo.GetEFJournalEntryDisplayedEntityByIdAsync(id);

        public Task<Stock.Avoirs.AvoirJournalEntry> GetAvoirDetailAsync(int id)
            => _avoirRepo.GetAvoirDetailAsync(id);
    }
}
