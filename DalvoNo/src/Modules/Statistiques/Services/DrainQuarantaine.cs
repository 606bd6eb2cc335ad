/*
 * Recalculates a batch of queue keys in one call, and if that fails retries each key alone,
 * sorting keys into those to dequeue, to retry or to quarantine. Per-key failure counts live in
 * the instance and carry over between calls, so the same instance must be reused across drains for
 * quarantine to trigger. Decrire turns a result into a user message.
 */
namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Mise en quarantaine des clés empoisonnées lors du drainage d'une file de recalcul.
/// Le lot est d'abord recalculé d'un bloc ; en cas d'échec, chaque clé est reprise seule. Une clé
/// qui échoue EchecsAvantQuarantaine fois de suite est abandonnée (retirée de la file).
/// </summary>
internal sealed class DrainQuarantaine<TId>
{
    public const int EchecsAvantQuarantaine = 3;

    /// <summary>
    /// Consecutive failures per key; any success removes the entry, resetting the count.
    /// </summary>
    private readonly Dictionary<TId, int> _echecs = new();

    public async Task<Resultat> ExecuterAsync(
        IReadOnlyList<TId> ids, Func<IReadOnlyList<TId>, Task> recalculer, CancellationToken ct)
    {
        var resultat = new Resultat();
        // Empty or null input gives an empty result whose Erreur is null, so ToutEstPasse is true.
        if (ids == null || ids.Count == 0)
            return resultat;

        try
        {
            await recalculer(ids);
            foreach (var id in ids)
            {
                _echecs.Remove(id);
                resultat.ADefiler.Add(id);
            }
            return resultat;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Erreur stays set even if every single-key retry below succeeds, so ToutEstPasse is
            // false after any batch failure.
            resultat.Erreur = ex;
        }

        foreach (var id in ids)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await recalculer(new[] { id });
                _echecs.Remove(id);
                resultat.ADefiler.Add(id);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                resultat.Erreur = ex;
                // An absent key yields 0. Example: a key stored at 2 fails again, reaches 3, and
                // is quarantined and dequeued.
                _echecs.TryGetValue(id, out var echecs);
                echecs++;
                if (echecs >= EchecsAvantQuarantaine)
                {
                    _echecs.Remove(id);
                    resultat.Quarantaine.Add(id);
                    resultat.ADefiler.Add(id);
                    continue;
                }
                _echecs[id] = echecs;
                resultat.AReessayer.Add(id);
            }
        }
        return resultat;
    }

    public static string? Decrire(Resultat resultat, string quoi)
    {
        if (resultat == null || resultat.ToutEstPasse)
            return null;

        var message = Racine(resultat.Erreur)?.Message ?? "erreur inconnue";
        // With nothing quarantined, every failed key is still queued and retried next cycle.
        if (resultat.Quarantaine.Count <= 0)
            return "Recalcul " + quoi + " en échec, nouvelle tentative au prochain cycle : " + message;

        return $"{resultat.Quarantaine.Count} {quoi} abandonné(s) après échecs répétés "
             + $"({string.Join(", ", resultat.Quarantaine)}) : {message}";
    }

    private static Exception? Racine(Exception? ex)
    {
        while (ex?.InnerException != null)
            ex = ex.InnerException;
        return ex;
    }

    public sealed class Resultat
    {
        public Exception? Erreur { get; set; }

        public bool ToutEstPasse => Erreur == null;

        public List<TId> ADefiler { get; } = new();

        public List<TId> Quarantaine { get; } = new();

        public List<TId> AReessayer { get; } = new();
    }
}
