/*
 * Keeps an ordonnancier register for sales. It finds the lines whose medicine's DCI has a
 * ListePsychotrope value, gives each a sequential order number, flags the sale and stores attached
 * photos, then reads the register back. New numbers come from the larger of a process-wide
 * counter, _nextNumero (guarded by _lock), and the database maximum plus one, so they keep rising
 * across calls and sales. Each public method opens and disposes its own DbContext from the
 * factory. GetVentesAsync builds on GetLignesAsync and adds photo counts from the photo
 * repository.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;

public class OrdonnancierService
{
    /// <summary>
    /// Static, so one lock and one counter are shared by every instance in the process.
    /// </summary>
    private static readonly object _lock  = new();
    /// <summary>
    /// -1 means "not set yet": any database-derived seed is at least 1, so Math.Max ignores it.
    /// Example: counter -1 and database max 0 give base number 1.
    /// </summary>
    private static int _nextNumero = -1;

    private readonly OrdonnancierPhotoRepository _photoRepository;
    /// <summary>
    /// Called once per operation; each caller disposes the context it gets.
    /// </summary>
    private readonly Func<DbContext>             _dbContextFactory;

    public OrdonnancierService(
        OrdonnancierPhotoRepository  photoRepository,
        Func<DbContext>              dbContextFactory)
    {
        _photoRepository  = photoRepository;
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Seed is the database max plus one, unless the in-memory counter is already higher. Example:
    /// max 41 and _nextNumero 50 give 50; max 41 and _nextNumero 30 give 42.
    /// </summary>
    private static async Task<int> NextNumeroSeedAsync(DbContext ctx)
    {
        var max = await ctx.Set<LigneSortieSet>()
                           .Where(ls => ls.NumeroOrdreOrdonnancier > 0)
                           .MaxAsync(ls => (int?)ls.NumeroOrdreOrdonnancier) ?? 0;
        int seed = max + 1;
        lock (_lock) { if (_nextNumero > seed) seed = _nextNumero; }
        return seed;
    }

    /// <summary>
    /// Walks the whole InnerException chain, because the PostgresException may be wrapped by EF
    /// Core. SQLSTATE 40001 is serialization_failure and 40P01 is deadlock_detected; both are worth
    /// retrying.
    /// </summary>
    private static bool EstConflitTransitoire(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is PostgresException pg &&
                (pg.SqlState == "40001" || pg.SqlState == "40P01"))
                return true;
        return false;
    }

    /// <summary>
    /// Stores the requested value as the next number, but never below the database max plus one,
    /// and returns the value actually kept. Example: value 10 with database max 25 stores and
    /// returns 26.
    /// </summary>
    public async Task<int> TrySetNextNumeroAsync(int value)
    {
        using var ctx = _dbContextFactory();
        int maxDb = (await ctx.Set<LigneSortieSet>()
                              .Where(ls => ls.NumeroOrdreOrdonnancier > 0)
                              .MaxAsync(ls => (int?)ls.NumeroOrdreOrdonnancier)) ?? 0;
        int resolved = Math.Max(value, maxDb + 1);
        lock (_lock) { _nextNumero = resolved; }
        return resolved;
    }

    /// <summary>
    /// Reads the sale's lines and keeps the psychotrope ones. If there are any, it flags the sale,
    /// numbers the lines that have no number yet and optionally saves photos. It returns the
    /// numbered lines. The whole body runs again on a transient conflict, up to 5 attempts, waiting
    /// 300, 600, 900 and then 1200 ms. On the fifth failure the exception filter is false and the
    /// error propagates.
    /// </summary>
    public async Task<PsychotropeDetectionResult> DetectAndUpdateAsync(
        SortieVenteSetBase sortie, IList<(TypePhotoOrdonnancier type, byte[] donnees)>? pendingPhotos = null)
    {
        int maxAttempts = 5;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await using var ctx = _dbContextFactory();

                // Ordered by line Id, so new numbers follow the order in which the lines were
                // entered.
                var allLignesRaw = await ctx.Set<LigneSortieSet>()
                    .Where(ls => ls.SortieId == sortie.Id)
                    .OrderBy(ls => ls.Id)
                    .Select(ls => new
                    {
                        LigneId         = ls.Id,
                        ExistingNum     = ls.NumeroOrdreOrdonnancier,
                        NomProduit      = ls.LigneEntreesSet.Produit.NomCommercial,
                        DCI             = ((SPMedicament)ls.LigneEntreesSet.Produit).DCI.Nom,
                        ListePsycho     = ((SPMedicament)ls.LigneEntreesSet.Produit).DCI.ListePsychotrope
                    })
                    .ToListAsync();

                // A line counts as psychotrope only when its DCI's ListePsychotrope has a value.
                var psyLignes = allLignesRaw
                    .Where(l => l.ListePsycho.HasValue)
                    .Select(l => (
                        LigneId:         l.LigneId,
                        ExistingNum:     l.ExistingNum,
                        NomProduit:      l.NomProduit,
                        DCI:             l.DCI,
                        ListePsychotrope: l.ListePsycho!.Value
                    ))
                    .ToList();

                bool hasPsychotrope = psyLignes.Count > 0;
                // Maps line Id to a number given in this call; lines numbered earlier are not in
                // it and fall back to ExistingNum.
                var nums = new Dictionary<int, int>();

                if (hasPsychotrope)
                {
                    // The sale carries the flags that the missing-documents count and the register read.
                    sortie.ContainsPsychotrope  = true;
                    // The sale takes the smallest list value among its psychotrope lines. The
                    // in-memory sortie gets the same value, so the later Update(sortie) does not
                    // overwrite the direct database write.
                    sortie.ListePsychotropeType = psyLignes.Min(p => p.ListePsychotrope);
                    await ctx.Set<SortieVenteSetBase>().Where(s => s.Id == sortie.Id).ExecuteUpdateAsync(u => u
                        .SetProperty(s => s.ContainsPsychotrope, true)
                        .SetProperty(s => s.ListePsychotropeType, sortie.ListePsychotropeType));
                    int max = await ctx.Set<LigneSortieSet>()
                        .Where(l => l.NumeroOrdreOrdonnancier > 0)
                        .MaxAsync(l => (int?)l.NumeroOrdreOrdonnancier) ?? 0;
                    // await is not allowed inside a lock, so everything in this block uses
                    // synchronous EF calls, including the blocking photo save. The lock stops two
                    // sales in this process from taking the same numbers.
                    lock (_lock)
                    {
                        int baseNum = Math.Max(_nextNumero, max + 1);

                        // Lines that already have a positive number are left alone, so running
                        // detection again on the same sale does not renumber them.
                        var toAssign = psyLignes.Where(p => p.ExistingNum <= 0).ToList();
                        if (toAssign.Count > 0)
                        {
                            // Inner retry of the numbering transaction; the fifth failure
                            // (attempts == 4) is rethrown and reaches the outer retry.
                            for (int attempts = 0; attempts < 5; attempts++)
                            {
                                try
                                {
                                    using var tx = ctx.Database.BeginTransaction();
                                    var existingIds = psyLignes.Where(p => p.ExistingNum > 0).Select(p => p.LigneId).ToList();
                                    int currentMax = 0;
                                    if (existingIds.Count > 0)
                                    {
                                        currentMax = ctx.Set<LigneSortieSet>()
                                            .Where(l => existingIds.Contains(l.Id))
                                            .Max(l => (int?)l.NumeroOrdreOrdonnancier) ?? 0;
                                    }
                                    // Also keeps new numbers above those already on this sale's
                                    // lines. Example: baseNum 12 and an existing line numbered 15
                                    // start at 16.
                                    int startOrdre = Math.Max(baseNum, currentMax + 1);

                                    foreach (var p in toAssign)
                                    {
                                        // Find returns the tracked entity, so SaveChanges writes
                                        // the new number. If the line is gone, the number is still
                                        // recorded and consumed.
                                        var entity = ctx.Set<LigneSortieSet>().Find(p.LigneId);
                                        if (entity != null)
                                        {
                                            entity.NumeroOrdreOrdonnancier = startOrdre;
                                        }
                                        nums[p.LigneId] = startOrdre;
                                        // Numbers are consecutive. Example: three lines from 16
                                        // get 16, 17 and 18, and the counter becomes 19.
                                        startOrdre++;
                                    }
                                    ctx.SaveChanges();
                                    _nextNumero = startOrdre;
                                    tx.Commit();
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    if (!EstConflitTransitoire(ex) || attempts == 4) throw;
                                    // After a conflict, the next attempt starts from the current
                                    // database maximum plus one.
                                    int newSeed = (ctx.Set<LigneSortieSet>()
                                        .Where(ls => ls.NumeroOrdreOrdonnancier > 0)
                                        .Max(ls => (int?)ls.NumeroOrdreOrdonnancier) ?? 0) + 1;
                                    _nextNumero = Math.Max(_nextNumero, newSeed);
                                    // Recomputes the base from the updated counter and from max,
                                    // which was read before the lock.
                                    baseNum = Math.Max(_nextNumero, max + 1);
                                }
                            }
                        }

                        // Photos are handled only for sales with psychotrope lines, because this
                        // block is inside the hasPsychotrope branch.
                        if (pendingPhotos?.Count > 0)
                        {
                            var ligneIds = psyLignes.Select(p => p.LigneId).ToList();
                            var lignesMap = ctx.Set<LigneSortieSet>()
                                .Where(l => ligneIds.Contains(l.Id))
                                .ToDictionary(l => l.Id);

                            // Photos are saved before the line and sale update, and blocking here
                            // keeps the work inside the lock.
                            _photoRepository.SavePhotosAsync(sortie.Id, pendingPhotos).GetAwaiter().GetResult();

                            using var tx2 = ctx.Database.BeginTransaction();
                            foreach (var p in psyLignes)
                            {
                                // Only lines numbered in this call are touched; lines with earlier
                                // numbers keep theirs.
                                if (lignesMap.TryGetValue(p.LigneId, out var entity) && nums.TryGetValue(p.LigneId, out var ordre))
                                {
                                    entity.NumeroOrdreOrdonnancier = ordre;
                                }
                            }

                            // Only an Ordonnance-type photo marks the sale as having supporting
                            // documents; other photo types leave the flag as it is.
                            if (pendingPhotos.Any(p => p.type == TypePhotoOrdonnancier.Ordonnance))
                                sortie.HasPiecesJustificatives = true;
                            
                            // Attaches the caller's sortie object and writes it, including the
                            // flags set above.
                            ctx.Set<SortieVenteSetBase>().Update(sortie);
                            ctx.SaveChanges();
                            tx2.Commit();
                        }
                    }
                }

                // With no psychotrope line, HasPsychotrope is false and Lignes is empty.
                return new PsychotropeDetectionResult
                {
                    HasPsychotrope = hasPsychotrope,
                    SortieId       = sortie.Id,
                    Lignes = psyLignes.Select(p =>
                    {
                        // Prefers the number given in this call and otherwise reports the line's
                        // stored number.
                        return new PsychotropeLigneInfo
                        {
                            NumeroOrdre = nums.TryGetValue(p.LigneId, out int v) ? v : p.ExistingNum,
                            NomProduit  = p.NomProduit,
                            DCI         = p.DCI,
                        };
                    }).ToList()
                };
            }
            catch (Exception ex) when (EstConflitTransitoire(ex) && attempt < maxAttempts)
            {
                // The wait grows linearly with the attempt number before the whole detection is
                // retried.
                await Task.Delay(attempt * 300);
            }
        }
    }

    /// <summary>
    /// Counts flagged sales that are neither justified by a document nor cancelled.
    /// </summary>
    public async Task<int> GetMissingDocumentsCountAsync()
    {
        using var ctx = _dbContextFactory();

        return await ctx.Set<SortieVenteSetBase>()
            .CountAsync(s => s.ContainsPsychotrope
                         && !s.HasPiecesJustificatives
                         && !s.IsAnnuleOrdonnancier);
    }

    /// <summary>
    /// Copies only the justification, cancellation and reason fields; an unknown Id is a silent
    /// no-op.
    /// </summary>
    public async Task UpdateVenteAsync(SortieVenteSetBase vente)
    {
        using var ctx = _dbContextFactory();

        var e = await ctx.Set<SortieVenteSetBase>()
                         .FirstOrDefaultAsync(s => s.Id == vente.Id);
        if (e is null) return;

        e.HasPiecesJustificatives = vente.HasPiecesJustificatives;
        e.IsAnnuleOrdonnancier    = vente.IsAnnuleOrdonnancier;
        e.MotifAnnulation         = vente.MotifAnnulation;
        await ctx.SaveChangesAsync();
    }

    /// <summary>
    /// The optional predicate filters the sales. sortieIds stays an IQueryable, so the filter
    /// becomes a subquery of a single SQL statement. Lines are kept when their DCI has a
    /// psychotrope list and are ordered by line Id.
    /// </summary>
    public async Task<List<OrdonnancierLigneDto>> GetLignesAsync(
        System.Linq.Expressions.Expression<Func<SortieVenteSetBase, bool>>? sortiePredicate = null)
    {
        using var ctx = _dbContextFactory();

        var sorties = ctx.Set<SortieVenteSetBase>().AsQueryable();
        if (sortiePredicate != null) sorties = sorties.Where(sortiePredicate);
        var sortieIds = sorties.Select(s => s.Id);

        return await ctx.Set<LigneSortieSet>()
            .Where(l => ((SPMedicament)l.LigneEntreesSet.Produit).DCI.ListePsychotrope != null &&
                        sortieIds.Contains(l.SortieId))
            .OrderBy(l => l.Id)
            .Select(l => new OrdonnancierLigneDto
            {
                LigneId                 = l.Id,
                SortieId                = l.SortieId,
                Date                    = l.Sortie.Date,
                NomPatient              = ((SortieVenteSetBase)l.Sortie).ClientSet.Nom,
                PrenomPatient           = ((SortieVenteSetBase)l.Sortie).ClientSet.Prenom,
                NumeroOrdre             = l.NumeroOrdreOrdonnancier,
                NomProduit              = l.LigneEntreesSet.Produit.NomCommercial,
                DCI                     = ((SPMedicament)l.LigneEntreesSet.Produit).DCI.Nom,
                Quantite                = l.Qte,
                IsAnnule                = ((SortieVenteSetBase)l.Sortie).IsAnnuleOrdonnancier,
                HasPiecesJustificatives = ((SortieVenteSetBase)l.Sortie).HasPiecesJustificatives,
                ListePsychotropeType    = ((SPMedicament)l.LigneEntreesSet.Produit).DCI.ListePsychotrope,
            })
            .ToListAsync();
    }

    /// <summary>
    /// Groups psychotrope lines by sale Id. Sales with no such line are absent from the dictionary.
    /// Each list keeps the NumeroOrdre order, because rows are sorted before they are appended.
    /// </summary>
    public async Task<Dictionary<int, List<OrdonnancierJournalEntity>>> GetLignesForSortiesAsync(
        IList<int> sortieIds)
    {
        using var ctx = _dbContextFactory();
        var rows = await ctx.Set<LigneSortieSet>()
            .Where(l => sortieIds.Contains(l.SortieId)
                     && ((SPMedicament)l.LigneEntreesSet.Produit).DCI.ListePsychotrope.HasValue)
            .OrderBy(l => l.NumeroOrdreOrdonnancier)
            .Select(l => new OrdonnancierJournalEntity
            {
                Id                = l.Id,
                SortieId          = l.SortieId,
                NumeroOrdre       = l.NumeroOrdreOrdonnancier,
                NomProduit        = l.LigneEntreesSet.Produit.NomCommercial,
                DCI               = ((SPMedicament)l.LigneEntreesSet.Produit).DCI.Nom,
                Quantite          = l.Qte,
            })
            .ToListAsync();

        var result = new Dictionary<int, List<OrdonnancierJournalEntity>>();
        foreach (var entity in rows)
        {
            if (!result.ContainsKey(entity.SortieId))
                result[entity.SortieId] = new List<OrdonnancierJournalEntity>();
            result[entity.SortieId].Add(entity);
        }

        return result;
    }

    /// <summary>
    /// Builds one entry per sale, newest date first. The sale's NumeroOrdre is the smallest number
    /// among its lines, and the patient and status fields come from its first line, since all its
    /// lines carry the same sale values.
    /// </summary>
    public async Task<List<OrdonnancierVenteEntity>> GetVentesAsync(
        System.Linq.Expressions.Expression<Func<SortieVenteSetBase, bool>>? sortiePredicate = null)
    {
        var lignes = await GetLignesAsync(sortiePredicate);

        var ventes = lignes
            .GroupBy(l => l.SortieId)
            .OrderByDescending(g => g.First().Date)
            .Select(g =>
            {
                var f = g.First();
                var entity = new OrdonnancierVenteEntity
                {
                    Id                      = g.Key,
                    NumeroOrdre             = g.Min(x => x.NumeroOrdre),
                    Date                    = f.Date,
                    NomPatient              = f.NomPatient,
                    PrenomPatient           = f.PrenomPatient,
                    IsAnnule                = f.IsAnnule,
                    HasPiecesJustificatives = f.HasPiecesJustificatives,
                    Statut                  = f.IsAnnule ? "Annulé" : "Psychotrope",
                };
                // Lines inside a sale are listed by order number, not by line Id.
                foreach (var l in g.OrderBy(x => x.NumeroOrdre))
                    entity.Lignes.Add(new OrdonnancierJournalEntity
                    {
                        Id          = l.LigneId,
                        SortieId    = l.SortieId,
                        NumeroOrdre = l.NumeroOrdre,
                        NomProduit  = l.NomProduit,
                        DCI         = l.DCI,
                        Quantite    = l.Quantite,
                    });
                return entity;
            })
            .ToList();

        // Photo counts for all listed sales are fetched in one call. A sale missing from the
        // result keeps its default counts.
        if (ventes.Count > 0)
        { 
            var counts = await _photoRepository.GetCountsBySortieAsync(
                [.. ventes.Select(v => v.Id)]);
            foreach (var v in ventes)
                if (counts.TryGetValue(v.Id, out var c))
                {
                    v.NbPhotosOrdonnance = c.Ordonnance;
                    v.NbPhotosCNI        = c.Cni;
                }
        }

        return ventes;
    }

    /// <summary>
    /// Loads the client with the sale so that callers can read patient data.
    /// </summary>
    public async Task<SortieVenteSetBase?> GetVenteAsync(int sortieId)
    {
        using var ctx = _dbContextFactory();
        return await ctx.Set<SortieVenteSetBase>()
                        .Include(v => v.ClientSet)
                        .FirstOrDefaultAsync(v => v.Id == sortieId);
    }

    /// <summary>
    /// Reassigns the sale's client; an unknown sale Id does nothing.
    /// </summary>
    public async Task UpdateClientAsync(int sortieId, int clientId)
    {
        using var ctx = _dbContextFactory();
        var e = await ctx.Set<SortieVenteSetBase>()
                         .FirstOrDefaultAsync(s => s.Id == sortieId);
        if (e is null) return;

        e.ClientSetId = clientId;
        await ctx.SaveChangesAsync();
    }
}

/// <summary>
/// Result of DetectAndUpdateAsync: the sale Id, whether it has psychotrope lines, and those lines
/// with their numbers.
/// </summary>
public class PsychotropeDetectionResult
{
    public bool HasPsychotrope { get; set; }
    public int  SortieId       { get; set; }
    public List<PsychotropeLigneInfo> Lignes { get; set; } = new();
}

/// <summary>
/// One psychotrope line: its order number, commercial name and DCI name.
/// </summary>
public class PsychotropeLigneInfo
{
    public int    NumeroOrdre { get; set; }
    public string? NomProduit  { get; set; }
    public string? DCI         { get; set; }
}
