using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.Creances;
using DalvoNo.Modules.Fournisseurs.Financials;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using System.Text;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;

public partial class FournisseursRepository
{
    /// <summary>
    /// «Doublons fournisseurs — Fusionner les comptes en double».
    /// Raccorde les copies sur le compte principal : achats, avoirs, paiements,
    /// commandes, statistiques produit et faits analytiques, puis absorbe leur
    /// solde initial dans le principal, recalcule les totaux dénormalisés et
    /// supprime les copies. Le tout dans une transaction : tout ou rien.
    /// </summary>
    public async Task<FournisseurMergeResult> MergeFournisseursAsync(
        Guid principalId,
        IReadOnlyCollection<Guid>? copyIds)
    {
        // A null list is treated as empty. The principal and any repeated ids are dropped, so
        // merging an account into itself is refused.
        copyIds ??= [];
        copyIds = copyIds.Where(id => id != principalId).Distinct().ToArray();
        if (copyIds.Count == 0)
        {
            throw new InvalidOperationException("Aucun compte à fusionner.");
        }

        await using DbContext context = _dbContextFactory();
        // Every step below, including raw SQL and SaveChanges, runs in this single transaction.
        // Any exception rolls it all back.
        await using IDbContextTransaction transaction = await context.Database.BeginTransactionAsync();
        try
        {
            FournisseurSet principal = await context.Set<FournisseurSet>()
                .SingleOrDefaultAsync(f => f.Id == principalId)
                ?? throw new InvalidOperationException("Compte fournisseur principal introuvable.");

            List<FournisseurSet> copies = await context.Set<FournisseurSet>()
                .Where(f => copyIds.Contains(f.Id))
                .ToListAsync();
            // If the number of loaded copies does not match the deduplicated ids, at least one id
            // does not exist, and the merge stops before touching any rows.
            if (copies.Count != copyIds.Count)
            {
                throw new InvalidOperationException("Un compte à fusionner est introuvable.");
            }

            // 1) Raccorder achats, avoirs, paiements, commandes, statistiques et faits analytiques.
            int entrees = 0, avoirs = 0, paiements = 0, commandes = 0, stats = 0, faits = 0;
            foreach (Guid copyId in copyIds)
            {
                entrees += await context.Set<EntreeFournisseurSet>().Where(e => e.FournisseurId == copyId)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.FournisseurId, principalId));
                avoirs += await context.Set<EntreeAvoirSet>().Where(e => e.FournisseurId == copyId)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.FournisseurId, principalId));
                paiements += await context.Set<PaiementFournisseurSet>().Where(p => p.FournisseurId == copyId)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.FournisseurId, principalId));
                commandes += await context.Set<CommandeSet>().Where(c => c.FournisseurId == copyId)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.FournisseurId, principalId));
                stats += await context.Set<ProduitStats>().Where(p => p.DernierFournisseurId == copyId)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.DernierFournisseurId, principalId));
                faits += await context.Set<global::DalvoNo.Models.Statistiques.FaitAchats>().Where(f => f.FournisseurId == copyId)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.FournisseurId, principalId));
            }

            // 2) Le solde initial des copies bascule sur le principal.
            decimal soldeInitialAbsorbed = copies.Sum(c => c.SoldeInitial);
            principal.SoldeInitial += soldeInitialAbsorbed;

            await context.SaveChangesAsync();

            // 3) Recalcul des dénormalisés du principal (que SaveChanges ne réécrit pas), par la règle de
            //    la base : achats moins avoirs et remises financières, paiements (fn_recalculer_fournisseur).
            await context.Database.ExecuteSqlAsync($"SELECT fn_recalculer_fournisseur({principalId})");

            // 4) Suppression des copies.
            foreach (FournisseurSet copy in copies)
            {
                // Copies are deleted last, after all their purchases and payments point at the
                // principal.
                context.Remove(copy);
            }
            await context.SaveChangesAsync();

            // The caches are reset only after commit, so a failed merge leaves the cached lists
            // untouched.
            await transaction.CommitAsync();

            // Invalider les listes de fournisseurs mises en cache.
            ActiveFournisseurs = null;
            // This clears the static field directly, which has the same effect as assigning null
            // through the Fournisseurs setter.
            fournisseurs = null;

            return new FournisseurMergeResult(copies.Count, entrees, avoirs, paiements, commandes, stats, faits, soldeInitialAbsorbed);
        }
        catch
        {
            // Rollback is explicit before rethrowing, so the caller sees the original exception
            // and no partial merge is kept.
            await transaction.RollbackAsync();
            throw;
        }
    }

}
