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
    /// Raccorde les copies sur le compte principal : achats (Fournisseur_Id
    /// direct, FNP_Id dénormalisé), paiements et leurs allocations (historique
    /// des créances), puis absorbe leur solde fonctionnel et leur solde initial
    /// 2026 dans le principal, recalcule les totaux dénormalisés et supprime
    /// les copies. Le tout dans une transaction : tout ou rien.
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

            // 1) Raccorder les achats : lignes Stock_Entrees (Fournisseur_Id) et
            //    dénormalisé FNP_Id.
            foreach (Guid copyId in copyIds)
            {
                // The ids are passed as {0}/{1} parameters, not pasted into the SQL text.
                await context.Database.ExecuteSqlRawAsync(
                    @"UPDATE ""Stock_Entrees"" SET ""Fournisseur_Id"" = {0}
                      WHERE ""Fournisseur_Id"" = {1}", principalId, copyId);
                await context.Database.ExecuteSqlRawAsync(
                    @"UPDATE ""Paiements_Fournisseurs"" SET ""FNP_Id"" = {0}
                      WHERE ""FNP_Id"" = {1}", principalId, copyId);
                await context.Database.ExecuteSqlRawAsync(
                    @"UPDATE ""Reglements_Fournisseurs"" SET ""FNP_Id"" = {0}
                      WHERE ""FNP_Id"" = {1}", principalId, copyId);
            }

            // 3) Les soldes fonctionnels des copies basculent sur le principal.
            //    Les triggers de DB ne propagent le solde d'un paiement que vers
            //    un seul fournisseur (Fournisseur_Id) pendant la bascule, et y
            //    ajoutent des allocations de soldes initiaux forcés — on les
            //    retire ensuite pour garder les allocations = factures réelles.
            decimal soldeInitialAbsorbed = 0m;
            foreach (FournisseurSet copy in copies)
            {
                // Opening-balance allocations of this copy are read before the payments are moved,
                // because they are re-added under the principal further down.
                var allocSoldeInitial = await context
                    .Set<PaiementFournisseurAllocation>()
                    .AsNoTracking()
                    .Where(a => a.PrestataireId == copy.Id && a.ModeReglement == "SOLDE_INITIAL")
                    .Select(a => new { a.PaiementId, SoldeInitial = a.MontantAlloue })
                    .ToListAsync();

                // Soldes individuels pour le recalcul par paiement.
                var paiementIds = allocSoldeInitial.Select(x => x.PaiementId).Distinct().ToArray();
                // Per-payment allocation totals are captured before the move and later turn into
                // each swept payment's SoldeReel.
                Dictionary<Guid, decimal> totalsByPaiement = paiementIds.Length == 0
                    ? []
                    : await context.Set<PaiementFournisseurAllocation>()
                        .AsNoTracking()
                        .Where(a => paiementIds.Contains(a.PaiementId))
                        .GroupBy(a => a.PaiementId)
                        .Select(g => new { g.Key, Total = g.Sum(a => a.MontantAlloue) })
                        .ToDictionaryAsync(x => x.Key, x => x.Total);

                await context.Database.ExecuteSqlRawAsync(
                    @"UPDATE ""Paiements_Fournisseurs"" SET ""FNP_Id"" = {0}, ""Fournisseur_Id"" = {0}
                      WHERE ""Fournisseur_Id"" = {1}", principalId, copy.Id);

                // The payments picked here are those whose tracked, newly added opening-balance
                // allocations point at the principal.
                List<Guid> forcedTargets = context.ChangeTracker
                    .Entries<PaiementFournisseurAllocation>()
                    .Where(e => e.State == EntityState.Added)
                    .Select(e => e.Entity)
                    .Where(a => a.PrestataireId == principalId
                        && a.ModeReglement == PaiementFournisseurAllocation.ModeSoldeInitial)
                    .Select(a => a.PaiementId)
                    .Distinct()
                    .ToList();

                // Les paiements du principal rebasculent sur leur fournisseur
                // généré (Fournisseur_Id obligatoire du nouveau schéma) et leur
                // solde réel recalculé.
                IEnumerable<PaiementFournisseurSet> sweptPaiements = forcedTargets.Count == 0
                    ? []
                    : await context.Set<PaiementFournisseurSet>()
                        .Where(p => forcedTargets.Contains(p.Id))
                        .ToListAsync();
                foreach (PaiementFournisseurSet paiement in sweptPaiements)
                {
                    // Each swept payment gets Fournisseur_Id set back to its FNP_Id.
                    paiement.Fournisseur_Id = paiement.FNP_Id;
                }

                List<PaiementFournisseurAllocation> forcedAllocations = context.ChangeTracker
                    .Entries<PaiementFournisseurAllocation>()
                    .Where(e => e.State == EntityState.Added)
                    .Select(e => e.Entity)
                    .Where(a => a.PrestataireId == principalId
                        && a.ModeReglement == PaiementFournisseurAllocation.ModeSoldeInitial)
                    .ToList();
                // These tracked allocations are dropped before saving, and their amounts are
                // counted in the reported absorbed balance.
                context.RemoveRange(forcedAllocations);
                soldeInitialAbsorbed += forcedAllocations.Sum(a => a.MontantAlloue);

                foreach (var paiement in sweptPaiements)
                {
                    decimal somme = totalsByPaiement.GetValueOrDefault(paiement.Id);
                    // A negative allocation total becomes the remaining real balance: a total of
                    // -30 gives 30, and any total of 0 or more gives 0.
                    paiement.SoldeReel = somme < 0m ? -somme : 0m;
                }

                foreach (var entry in allocSoldeInitial)
                {
                    // Each captured opening-balance allocation is recreated on the principal with
                    // no linked entry, and then the payment totals are resynced.
                    context.Add(new PaiementFournisseurAllocation
                    {
                        PaiementId = entry.PaiementId,
                        PrestataireId = principalId,
                        EntreeId = null,
                        MontantAlloue = entry.SoldeInitial,
                        ModeReglement = PaiementFournisseurAllocation.ModeSoldeInitial,
                    });
                    var paiement = await context.Set<PaiementFournisseurSet>()
                        .SingleAsync(p => p.Id == entry.PaiementId);
                    paiement.SyncTotalApresPointage(context);
                }
            }
            await context.SaveChangesAsync();

            // 4) Le solde initial 2026 de chaque copie bascule sur le principal
            //    (réparti sur les copies jusqu'à épuisement).
            decimal resteBoost = copies.Sum(c => c.SoldeInitial);
            foreach (FournisseurSet copy in copies)
            {
                decimal allocation = Math.Min(copy.SoldeInitial, resteBoost);
                copy.SoldeInitial = 0;
                resteBoost -= allocation;
                principal.SoldeInitial += allocation;
            }
            context.Set<FournisseurSet>().UpdateRange(copies);
            context.Set<FournisseurSet>().Update(principal);
            // Saved before the recalculation so the queries below see the moved balances.
            await context.SaveChangesAsync();

            // 5) Recalcul des dénormalisés — les triggers DB ont ajusté
            //    Fournisseurs.Solde au fil des bascules, la formule unifiée les recroise.
            decimal reportInitial = principal.SoldeInitial;
            principal.TotalAchats = await context.Set<EntreeFournisseurSet>()
                .Where(e => e.Fournisseur_Id == principalId)
                .SumAsync(e => (decimal?)e.TotalNetFacture) ?? 0m;
            principal.TotalPayements = await context.Set<PaiementFournisseurSet>()
                .Where(p => p.Fournisseur_Id == principalId)
                .SumAsync(p => (decimal?)p.Montant) ?? 0m;
            // Example: initial 200, allocations 50, purchases 1000, payments 600 gives a balance
            // of 200 - 50 + 1000 - 600 = 550.
            principal.Solde =
                reportInitial
                - (await context.Set<PaiementFournisseurAllocation>()
                    .Where(a => a.PrestataireId == principalId)
                    .SumAsync(a => (decimal?)a.MontantAlloue) ?? 0m)
                + principal.TotalAchats
                - principal.TotalPayements;
            context.Set<FournisseurSet>().Update(principal);
            await context.SaveChangesAsync();

            // 6) Suppression des copies.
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

            return new FournisseurMergeResult(copies.Count, soldeInitialAbsorbed, principal.Solde);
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
