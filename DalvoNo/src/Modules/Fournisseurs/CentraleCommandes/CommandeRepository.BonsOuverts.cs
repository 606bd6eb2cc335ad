using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    public partial class CommandeRepository : Repository<CommandeSet, Guid>
    {
        /// <summary>
        /// Lines of open bons (draft or sent) that are not marked unavailable, together
        /// with the entry lines received for the same products since the date of the
        /// oldest such bon. The result is built by BonsOuvertsNonLivres.
        /// </summary>
        public async Task<Dictionary<Guid, (decimal Quantite, DateTime BonDate)>> GetBonsOuvertsNonLivresAsync(DbContext context)
        {
            // 1) Open (unreceived) bons and their lines that are still available.
            var raw = await (
                from l in context.Set<LigneCommandeSet>().AsNoTracking()
                join c in context.Set<CommandeSet>().AsNoTracking() on l.CommandeId equals c.Id
                where (c.Statut == CommandeStatut.Brouillon || c.Statut == CommandeStatut.Envoyee)
                   && l.Disponibilite != DisponibiliteFournisseur.NON_DISPONIBLE
                select new { l.ProduitId, l.QteCommandee, c.FournisseurId, c.Date }
            ).ToListAsync();

            // With no open bons there are no products to look up, so the second query is skipped
            // and an empty dictionary is returned.
            if (raw.Count == 0)
                return [];

            // Distinct keeps the product list sent to the IN filter short when several bons order
            // the same product.
            var ids = raw.Select(r => r.ProduitId).Distinct().ToList();
            // The time of day is dropped so entries dated earlier on the same day as the oldest
            // bon are kept; a bon dated 14:30 on a given day gives a lower bound of midnight that
            // day.
            var depuis = raw.Min(r => r.Date).Date;

            // 2) Received entry lines for the involved products since the oldest bon.
            var rows = await (
                from le in context.Set<LigneEntreeSet>().AsNoTracking()
                join e in context.Set<EntreeFournisseurSet>().AsNoTracking()
                    on le.EntreeId equals e.Id
                where ids.Contains(le.ProduitId)
                   && e.DateEntree >= depuis
                   && le.Qte > 0
                select new { le.ProduitId, e.FournisseurId, e.DateEntree, e.CreatedAt }
            ).ToListAsync();

            // The supplier id is passed as nullable to match the element type BonsOuvertsNonLivres
            // takes.
            return BonsOuvertsNonLivres(
                raw.Select(r => (r.ProduitId, r.QteCommandee, r.FournisseurId, r.Date)),
                rows.Select(x => (x.ProduitId, (Guid?)x.FournisseurId, x.DateEntree, x.CreatedAt)));
        }
    }
}
