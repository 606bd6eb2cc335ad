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
    : Repository<FournisseurSet, Guid>
{
    /// <summary>
    /// These two static caches are shared by every repository instance and live for the whole
    /// process. A null value means "reload on next read", and the merge resets both after a
    /// successful commit.
    /// </summary>
    static IEnumerable<ForeignKeyEntity<Guid>>? fournisseurs;

    public IEnumerable<ForeignKeyEntity<Guid>>? Fournisseurs
    {
        get
        {
            // The first read loads every supplier, active or not, as id/name pairs. Later reads
            // return the same list until something assigns null.
            if (fournisseurs is null)
            {
                using DbContext context = _dbContextFactory();
                fournisseurs = context
                    .Set<FournisseurSet>()
                    .Select(p => new ForeignKeyEntity<Guid>
                    {
                        Id = p.Id,
                        Value = p.Nom,
                    })
                    .ToList();

            }


            return fournisseurs;
        }
        set
        {
            fournisseurs = value;
        }
    }
    static IEnumerable<ForeignKeyEntity<Guid>>? activeFournisseurs;

    public IEnumerable<ForeignKeyEntity<Guid>>? ActiveFournisseurs
    {
        get
        {
            // Only suppliers with Actif set are cached here. Reactivating or deactivating one is
            // not seen until this field is reset.
            if (activeFournisseurs is null)
            {
                using DbContext context = _dbContextFactory();
                activeFournisseurs = context
                    .Set<FournisseurSet>()
                    .Where(p => p.Actif)
                    .Select(p => new ForeignKeyEntity<Guid>
                    {
                        Id = p.Id,
                        Value = p.Nom,
                    })
                    .ToList();

            }


            return activeFournisseurs;
        }
        set
        {
            activeFournisseurs = value;
        }
    }
    public Func<DbContext> DbContextFactory => _dbContextFactory;

    public FournisseursRepository(Func<DbContext> dbContextFactory)
        : base(dbContextFactory)
    {
    }

    public async Task<List<FournisseurLite>> GetFournisseurLitesAsync()
    {
        using DbContext context = _dbContextFactory();
        return await context.Set<FournisseurSet>()
            .AsNoTracking()
            .Select(f => new FournisseurLite(f.Id, f.Nom, f.DelaiEcheanceJours))
            .ToListAsync();
    }

    /// <summary>
    /// Projection lecture seule des fournisseurs pour le module Financials.
    /// Filtre et pagination sont poussés en SQL pour ne
    /// matérialiser que la page affichée.
    /// </summary>
    public async Task<List<FournisseurSoldeEntry>> GetFournisseurSoldesAsync(
        System.Linq.Expressions.Expression<Func<FournisseurSet, bool>> searchPredicate,
        int pageIndex,
        int pageSize)
    {
        using DbContext context = _dbContextFactory();
        // Sorting by name before Skip/Take keeps pages stable. The page index is zero-based, so
        // page 2 with size 20 skips 40 rows.
        return await context.Set<FournisseurSet>()
            .AsNoTracking()
            .Where(searchPredicate)
            .OrderBy(f => f.Nom)
            .Skip(pageIndex * pageSize)
            .Take(pageSize)
            .Select(f => new FournisseurSoldeEntry
            {
                Id = f.Id,
                NomFournisseur = f.Nom,
                TotalAchats = f.TotalAchats,
                TotalPaiements = f.TotalPayements,
                SoldeActuel = f.Solde,
            })
            .ToListAsync();
    }

    // «DalvoNo — Les échéances des factures au Fournisseurs»
    public async Task<List<CreanceEntry>> GetCreancesPageAsync(
        System.Linq.Expressions.Expression<Func<EntreeFournisseurSet, bool>> predicate,
        bool? isEchu,
        int pageIndex,
        int pageSize,
        string? sortColumn = null,
        bool sortDescending = false)
    {
        using DbContext context = _dbContextFactory();
        // Sorting is applied before paging so each page is a slice of one consistent order across
        // requests.
        return await ApplyCreancesSort(BuildCreancesQuery(context, predicate, isEchu), sortColumn, sortDescending)
            .Skip(pageIndex * pageSize)
            .Take(pageSize)
            .ToListAsync();
    }

    /// <summary>
    /// Every branch adds a secondary key so rows with equal primary values keep a fixed order
    /// between pages. An unknown or null column falls back to sorting by due date, then supplier
    /// name.
    /// </summary>
    private static IOrderedQueryable<CreanceEntry> ApplyCreancesSort(
        IQueryable<CreanceEntry> q, string? sortColumn, bool sortDescending) =>
        sortColumn switch
        {
            nameof(CreanceEntry.NomFournisseur) => sortDescending
                ? q.OrderByDescending(c => c.NomFournisseur).ThenByDescending(c => c.Echeance)
                : q.OrderBy(c => c.NomFournisseur).ThenBy(c => c.Echeance),
            nameof(CreanceEntry.Montant) => sortDescending
                ? q.OrderByDescending(c => c.Montant).ThenBy(c => c.Echeance)
                : q.OrderBy(c => c.Montant).ThenBy(c => c.Echeance),
            nameof(CreanceEntry.NombreFactures) => sortDescending
                ? q.OrderByDescending(c => c.NombreFactures).ThenBy(c => c.Echeance)
                : q.OrderBy(c => c.NombreFactures).ThenBy(c => c.Echeance),
            _ => sortDescending
                ? q.OrderByDescending(c => c.Echeance).ThenByDescending(c => c.NomFournisseur)
                : q.OrderBy(c => c.Echeance).ThenBy(c => c.NomFournisseur),
        };

    public async Task<int> GetCreancesCountAsync(
        System.Linq.Expressions.Expression<Func<EntreeFournisseurSet, bool>> predicate,
        bool? isEchu)
    {
        using DbContext context = _dbContextFactory();
        // The count is built on the same query as the page method, so the total matches the paged
        // rows for the same predicate and isEchu.
        return await BuildCreancesQuery(context, predicate, isEchu).Select(c => c.FournisseurId).CountAsync();
    }

    public async Task<(decimal TotalEchue, decimal TotalNonEchue)> GetCreancesTotalsAsync(
        System.Linq.Expressions.Expression<Func<EntreeFournisseurSet, bool>> predicate,
        bool? isEchu)
    {
        using DbContext context = _dbContextFactory();
        // One captured date is used for both the filter and the split, so a call running past
        // midnight cannot count an invoice on both sides.
        DateTime today = DateTime.Today;
        IQueryable<EntreeFournisseurSet> baseQuery = context
            .Set<EntreeFournisseurSet>()
            .AsNoTracking()
            .Where(e => e.Echeance.HasValue)
            .Where(predicate);

        // A null isEchu keeps both overdue and not-yet-due invoices. True or false first narrows
        // the base query, so the opposite total then comes out as 0.
        if (isEchu == true)
        {
            baseQuery = baseQuery.Where(e => e.Echeance!.Value < today);
        }
        else if (isEchu == false)
        {
            baseQuery = baseQuery.Where(e => e.Echeance!.Value >= today);
        }

        // The sum is cast to nullable so an empty set yields null, which becomes 0 here rather
        // than failing.
        decimal totalEchue = await baseQuery
            .Where(e => e.Echeance!.Value < today)
            .SumAsync(e => (decimal?)e.TotalNetFacture) ?? 0m;
        decimal totalNonEchue = await baseQuery
            .Where(e => e.Echeance!.Value >= today)
            .SumAsync(e => (decimal?)e.TotalNetFacture) ?? 0m;
        return (totalEchue, totalNonEchue);
    }

    /// <summary>Compte les fournisseurs correspondant au prédicat de recherche.</summary>
    public async Task<int> GetFournisseurSoldesCountAsync(
        System.Linq.Expressions.Expression<Func<FournisseurSet, bool>> searchPredicate)
    {
        using DbContext context = _dbContextFactory();
        return await context.Set<FournisseurSet>()
            .AsNoTracking()
            .CountAsync(searchPredicate);
    }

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

    /// <summary>
    /// Candidats à fusionner pour le diagnostic des doublons : tous les comptes
    /// fournisseurs.
    /// </summary>
    public async Task<List<FournisseurSet>> GetMergeCandidatesAsync()
    {
        using DbContext context = _dbContextFactory();
        // This is a trimmed projection: fields not listed here keep their defaults and must not be
        // saved back.
        return await context.Set<FournisseurSet>()
            .AsNoTracking()
            .OrderBy(f => f.Nom)
            .Select(f => new FournisseurSet
            {
                Id = f.Id,
                Nom = f.Nom,
                Telephone = f.Telephone,
                Type = f.Type,
                Actif = f.Actif,
                Solde = f.Solde,
            })
            .ToListAsync();
    }

    public async Task<string> GetListFournisseurCSVForAI(
        System.Linq.Expressions.Expression<Func<FournisseurSet, bool>>? predicate = null
        )
    { 
        using DbContext context = _dbContextFactory();
        
        var fournisseurs = await context.Set<FournisseurSet>()
            .AsNoTracking()
            .Where(predicate ?? (_ => true))
            .Select(f => new{
                Id = f.Id,
                Nom = f.Nom,
            })
            .ToListAsync();
        
        var sb = new StringBuilder();
        // The header row comes first, so an empty result still yields a single line.
        sb.AppendLine("id,fournisseur");
        
        foreach (var f in fournisseurs)
        {
            // A name containing a comma is wrapped in quotes so it stays one CSV field. A null
            // name leaves an empty field after the id.
            string nom = f.Nom?.Contains(",") == true 
                ? $"\"{f.Nom}\""
                : f.Nom;

            
            sb.AppendLine($"{f.Id},{nom}");
        }
        
        return sb.ToString();
    }
}
