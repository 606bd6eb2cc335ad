/*
 * Reads and caches supplier data through the Entity Framework context factory passed to the
 * constructor, each call opening and disposing its own context. Two process-wide lookup lists of
 * id/name pairs are built lazily and reset to null whenever a supplier is added or updated, so the
 * next read queries the database again. Paged queries return supplier balances and invoice
 * due-date groups. For the due-date groups, a shared query builder feeds the page, count and sort
 * helpers, so filters stay consistent across them. It also lists merge candidates and exports a
 * two-column CSV of supplier ids and names.
 */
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
    /// process. A null value means "reload on next read"; saving a supplier and the merge (after
    /// a successful commit) reset both.
    /// </summary>
    static IEnumerable<ForeignKeyEntity<Guid>>? fournisseurs;

    /// <summary>
    /// Lazy getter for all suppliers: the first read after a reset queries the database, and later
    /// reads return the same materialized list until something assigns null.
    /// </summary>
    public IEnumerable<ForeignKeyEntity<Guid>>? Fournisseurs
    {
        get
        {
            if (fournisseurs is null)
            {
                using DbContext context = _dbContextFactory();
                // ToList materializes the rows before the context is disposed at the end of the
                // block, so the cached list does not depend on a live context.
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

    /// <summary>
    /// Same lazy pattern as the full list, but restricted to suppliers whose Actif flag is set; it
    /// is cached independently, so each list must be reset on its own.
    /// </summary>
    public IEnumerable<ForeignKeyEntity<Guid>>? ActiveFournisseurs
    {
        get
        {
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

    public FournisseursRepository(Func<DbContext> dbContextFactory)
        : base(dbContextFactory)
    {
    }

    // Un fournisseur enregistré (créé, renommé, activé ou désactivé) se relit dans les listes.
    public override async Task<FournisseurSet> AddAsync(FournisseurSet entity, DbContext? dbcontext = null, params string[] unchangedProps)
    {
        // The base save runs first; the caches are only cleared after it returns, so a failed save
        // leaves the existing lists in place.
        var ajoute = await base.AddAsync(entity, dbcontext, unchangedProps);
        // Assigning null through both setters clears the static fields, which forces a reload on
        // the next read in every repository instance.
        Fournisseurs = ActiveFournisseurs = null;
        return ajoute;
    }

    public override async Task<int> UpdateAsync(FournisseurSet entity, DbContext? dbcontext = null, params string[] unchangedProps)
    {
        // Clearing both caches after an update ensures a rename or a change of Actif shows up in
        // both lookup lists.
        var n = await base.UpdateAsync(entity, dbcontext, unchangedProps);
        Fournisseurs = ActiveFournisseurs = null;
        return n;
    }

    /// <summary>
    /// Untracked projection of id, name and payment-delay days only, so no full entities are
    /// loaded.
    /// </summary>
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
        // Ordering by name before Skip and Take gives stable pages; pageIndex is zero-based, so
        // with pageIndex 2 and pageSize 20 the first 40 rows are skipped.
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
        // Sorting is applied to the grouped query before paging, so each page is cut from the
        // fully ordered set of due-date groups rather than from raw invoices.
        return await ApplyCreancesSort(BuildCreancesQuery(context, predicate, isEchu), sortColumn, sortDescending)
            .Skip(pageIndex * pageSize)
            .Take(pageSize)
            .ToListAsync();
    }

    /// <summary>
    /// Maps a column name to an ordering; a null or unknown name falls back to due date then
    /// supplier name. For amount and invoice count, ties are broken by ascending due date even when
    /// the main key is descending.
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
        // Counts groups, not invoices: three invoices from one supplier due on the same day make
        // one row, which matches the rows paged by GetCreancesPageAsync.
        return await BuildCreancesQuery(context, predicate, isEchu).Select(c => c.FournisseurId).CountAsync();
    }

    /// <summary>
    /// Factures à échéance (filtrées par le prédicat et, si donné, échues ou non), regroupées par
    /// fournisseur et jour d'échéance.
    /// </summary>
    private static IQueryable<CreanceEntry> BuildCreancesQuery(DbContext context,
        System.Linq.Expressions.Expression<Func<EntreeFournisseurSet, bool>> predicate, bool? isEchu)
    {
        // Today is read once as local midnight, so every filter in the query compares against the
        // same cutoff.
        DateTime today = DateTime.Today;
        IQueryable<EntreeFournisseurSet> q = context.Set<EntreeFournisseurSet>()
            .AsNoTracking()
            .Where(e => e.Echeance.HasValue)
            .Where(predicate);
        // A null isEchu applies no overdue filter. True keeps due dates before today and false
        // keeps today or later; a due time later today counts as not overdue.
        if (isEchu == true)
            q = q.Where(e => e.Echeance!.Value < today);
        else if (isEchu == false)
            q = q.Where(e => e.Echeance!.Value >= today);
        // Grouping on the date part merges invoices due at different times of the same day into
        // one row, summing TotalNetFacture and counting invoices.
        return q.GroupBy(e => new { e.FournisseurId, e.Fournisseur.Nom, Echeance = e.Echeance!.Value.Date })
            .Select(g => new CreanceEntry
            {
                FournisseurId = g.Key.FournisseurId,
                NomFournisseur = g.Key.Nom,
                Echeance = g.Key.Echeance,
                Montant = g.Sum(e => e.TotalNetFacture),
                NombreFactures = g.Count(),
            });
    }

    /// <summary>
    /// Returns overdue and not-yet-due totals from the same filtered base. When isEchu is set, one
    /// of the two totals is always zero because the filters contradict.
    /// </summary>
    public async Task<(decimal TotalEchue, decimal TotalNonEchue)> GetCreancesTotalsAsync(
        System.Linq.Expressions.Expression<Func<EntreeFournisseurSet, bool>> predicate,
        bool? isEchu)
    {
        using DbContext context = _dbContextFactory();
        DateTime today = DateTime.Today;
        IQueryable<EntreeFournisseurSet> baseQuery = context
            .Set<EntreeFournisseurSet>()
            .AsNoTracking()
            .Where(e => e.Echeance.HasValue)
            .Where(predicate);

        if (isEchu == true)
        {
            baseQuery = baseQuery.Where(e => e.Echeance!.Value < today);
        }
        else if (isEchu == false)
        {
            baseQuery = baseQuery.Where(e => e.Echeance!.Value >= today);
        }

        // Summing as decimal? makes an empty set yield null, which becomes 0m here; a non-nullable
        // sum over no rows would not give this fallback.
        decimal totalEchue = await baseQuery
            .Where(e => e.Echeance!.Value < today)
            .SumAsync(e => (decimal?)e.TotalNetFacture) ?? 0m;
        // With isEchu true, the base already holds only dates before today, so this filter matches
        // nothing and the total resolves to 0m.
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
        // Uses the same predicate as GetFournisseurSoldesAsync without paging, so it gives the
        // total needed to compute the page count.
        return await context.Set<FournisseurSet>()
            .AsNoTracking()
            .CountAsync(searchPredicate);
    }

    /// <summary>
    /// Candidats à fusionner pour le diagnostic des doublons : tous les comptes
    /// fournisseurs.
    /// </summary>
    public async Task<List<FournisseurSet>> GetMergeCandidatesAsync()
    {
        using DbContext context = _dbContextFactory();
        // Only id, name, phone, type, active flag and balance are filled in these untracked
        // instances; every other property keeps its default value.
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
        // The header row fixes the column order, id then supplier name, used by each line below.
        sb.AppendLine("id,fournisseur");
        
        foreach (var f in fournisseurs)
        {
            // A name containing a comma is wrapped in double quotes so it stays one field. A null
            // name fails the comparison and is written as an empty field.
            string nom = f.Nom?.Contains(",") == true 
                ? $"\"{f.Nom}\""
                : f.Nom;

            
            // AppendLine ends each record with the platform's newline, so output lines follow the
            // runtime environment.
            sb.AppendLine($"{f.Id},{nom}");
        }
        
        return sb.ToString();
    }
}
