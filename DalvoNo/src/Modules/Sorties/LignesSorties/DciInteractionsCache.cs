using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Sync.Library.Interfaces;
using Sync.Library.Models;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Cache global et read-only des interactions DCI — chargé depuis
/// DCIInteraction via un DbContext en AsNoTracking().
///
/// Clé : Cle(A, B) → ((long)min << 32) | (uint)max — l'ordre des deux DCI
/// n'a pas d'importance.
/// </summary>
public static class DciInteractionsCache
{
    private static System.Func<Microsoft.EntityFrameworkCore.DbContext>? _dbContextFactory;

    // -------------------------------------------------------------------------
    // État
    // -------------------------------------------------------------------------

    // Immuable : un rechargement remplace l'instance d'un coup au lieu de vider
    // puis remplir le dictionnaire existant. Les lecteurs gardent la référence
    // qu'ils ont lue.
    private static System.Collections.Generic.Dictionary<long, InteractionPaire> _index = new();
    private static readonly ConcurrentDictionary<int, Task<InteractionDetail?>> _details = new();

    // Sérialise les rechargements concurrents.
    private static readonly SemaphoreSlim _porteChargement = new(1, 1);

    public static bool EstCharge { get; private set; } = false;

    public static void Initialiser(System.Func<Microsoft.EntityFrameworkCore.DbContext> dbContextFactory) =>
        _dbContextFactory = dbContextFactory;

    public static int NombrePaires => _index.Count;

    // -------------------------------------------------------------------------
    // Clé optimisée (int,int) → long
    // -------------------------------------------------------------------------

    internal static long Cle(int a, int b)
    {
        int min = a < b ? a : b;
        int max = a < b ? b : a;
        // Both ids are ordered first so (A, B) and (B, A) give the same key. For example, Cle(7,
        // 3) gives (3 << 32) | 7 = 12884901895. The uint cast keeps a negative max from
        // sign-extending over the high half that holds min.
        return ((long)min << 32) | (uint)max;
    }

    /// <summary>
    /// Cherche l'interaction entre deux DCI. Faux si l'un des identifiants est
    /// nul ou si les deux sont identiques.
    /// </summary>
    public static bool TryGet(int dciA, int dciB, out InteractionPaire paire)
    {
        paire = default;
        // Zero ids and self-pairs are never stored by Set, so they are answered without a lookup.
        if (dciA == 0 || dciB == 0 || dciA == dciB) return false;
        return _index.TryGetValue(Cle(dciA, dciB), out paire);
    }

    /// <summary>
    /// Remplit le cache sans base de données. Pour une même paire, la sévérité
    /// la plus forte (valeur la plus basse) est conservée.
    /// </summary>
    public static void Set(IEnumerable<(int id, int dcIA, int dcIB, InteractionSeverity severity)> lignes)
    {
        if (lignes is null) return;
        var index = new Dictionary<long, InteractionPaire>();
        foreach (var (id, dcIA, dcIB, severity) in lignes)
        {
            // Uses the same rule as TryGet: a zero id or a pair of identical ids can never be
            // looked up, so it is not stored.
            if (dcIA == 0 || dcIB == 0 || dcIA == dcIB) continue;
            var cle = Cle(dcIA, dcIB);
            // A lower enum value means a stronger severity. When two rows for a pair have equal
            // severity, the first one read keeps its id.
            if (!index.TryGetValue(cle, out var existing)
                || (int)existing.Severity > (int)severity)
                index[cle] = new InteractionPaire(id, severity);
        }
        // The new dictionary is published in a single assignment, only after it is complete, so a
        // concurrent TryGet sees either the old index or the new one, never a partial one.
        _index = index;
        EstCharge = true;
    }

    // -------------------------------------------------------------------------
    // Chargement depuis la base
    // -------------------------------------------------------------------------

    /// <summary>
    /// Charge toutes les interactions non supprimées en cache. Sans fabrique de
    /// contexte, ne fait rien.
    /// </summary>
    public static async Task ChargerAsync()
    {
        // The factory is read once into a local, so a concurrent Initialiser cannot swap it
        // between the null check and its use.
        var factory = _dbContextFactory;
        if (factory is null) return;

        // Une seule recharge à la fois.
        await _porteChargement.WaitAsync().ConfigureAwait(false);
        try
        {
            using var context = factory();
            var items = await context.Set<DCIInteraction>()
                .AsNoTracking()
                .Where(x => !x.IsDeleted)
                .Select(x => new { x.Id, x.DCIAId, x.DCIBId, x.Severity })
                .ToListAsync()
                .ConfigureAwait(false);
            Set(items.Select(x => new ValueTuple<int, int, int, DalvoNo.Models.SyncMirror.InteractionSeverity>(x.Id, x.DCIAId, x.DCIBId, x.Severity)));
        }
        finally
        {
            _porteChargement.Release();
        }
    }

    /// <summary>
    /// Abonne le rechargement silencieux à la fin d'une synchronisation qui a
    /// créé, modifié ou supprimé des interactions DCI.
    /// </summary>
    public static void AbonnerRechargementApresSync(ISyncProgressReporter reporter)
    {
        if (reporter is null) return;
        reporter.ProgressChanged += (_, p) =>
        {
            if (p is null || p.Phase != SyncPhase.EntityCompleted || !p.Success) return;

            if (!string.Equals(p.EntityType, "DCIInteraction", StringComparison.Ordinal)) return;
            // A successful sync that changed no interaction rows does not trigger a reload.
            if (p.EntitiesCreated + p.EntitiesUpdated + p.EntitiesDeleted is 0) return;

            // The reload is deliberately not awaited. Its exceptions are swallowed inside, so the
            // sync event handler never sees them.
            _ = RechargerSilencieusementAsync();
        };
    }

    private static async Task RechargerSilencieusementAsync()
    {
        try
        {
            await ChargerAsync().ConfigureAwait(false);
        }
        catch
        {
            // En cas d'échec, les paires déjà chargées restent en cache.
        }
    }

    /// <summary>Lit le détail d'une interaction déjà chargé, s'il y est.</summary>
    public static bool TryGetDetail(int interactionId, out InteractionDetail? detail)
    {
        detail = null;
        // This never waits. A pending, failed or null result all count as absent.
        return _details.TryGetValue(interactionId, out var task)
            && task.IsCompletedSuccessfully
            && (detail = task.Result) is not null;
    }

    /// <summary>
    /// Détail d'une interaction, lu à la demande. Une requête par id, mémorisée.
    /// </summary>
    public static Task<InteractionDetail?> GetDetailAsync(int interactionId)
    {
        var factory = _dbContextFactory;
        if (factory is null) return Task.FromResult<InteractionDetail?>(null);
        // The Task itself is memoised, so concurrent callers for one id share a single query. A
        // missing row is cached as a null result; only a failure is evicted.
        return _details.GetOrAdd(interactionId, id => LireDetailAsync(id, factory));
    }

    private static async Task<InteractionDetail?> LireDetailAsync(
        int interactionId, Func<DbContext> dbContextFactory)
    {
        try
        {
            using var context = dbContextFactory();
            return await context.Set<DCIInteraction>()
                .AsNoTracking()
                .Where(x => x.Id == interactionId)
                .Select(x => new InteractionDetail(
                    x.Description,
                    x.ConduiteATenir,
                    x.Mecanisme,
                    x.ConsequenceClinique,
                    x.Alternative,
                    x.Contexte))
                .FirstOrDefaultAsync().ConfigureAwait(false);
        }
        catch
        {
            // A failed read is removed so a later call can retry, instead of caching the failure
            // for the session.
            _details.TryRemove(interactionId, out _);
            return null;
        }
    }

    /// <summary>Pour affichage dans l'UI — sévérité lisible.</summary>
    public static string Libelle(InteractionSeverity severity) => severity switch
    {
        InteractionSeverity.CONTRE_INDICATION => "Contre-indication",
        InteractionSeverity.ASSOCIATION_DECONSEILLEE => "Association déconseillée",
        InteractionSeverity.PRECAUTION_EMPLOI => "Précaution d'emploi",
        InteractionSeverity.A_PRENDRE_EN_COMPTE => "À prendre en compte",
        _ => "Interaction"
    };

    // -------------------------------------------------------------------------
    // Reset
    // -------------------------------------------------------------------------
    public static void Reset()
    {
        // Clearing _details also drops in-flight tasks, so later GetDetailAsync calls query again.
        _index = new();
        _details.Clear();
        EstCharge = false;
    }
}
