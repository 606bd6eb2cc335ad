using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Recalcul des agrégats de l'onglet Statistiques, sur demande : vidage des files de recalcul
/// (ventes puis achats) ou passage complet.
/// </summary>
public sealed class AnalyticsOnDemandRefresher : IAnalyticsOnDemandRefresher
{
    private readonly Func<AppDbContext> _factory;
    private readonly FaitVentesAggregator _ventes;
    private readonly AchatsAggregator _achats;
    private readonly IAnalyticsProgressReporter _reporter;

    /// <summary>
    /// Garde-fou : nombre maximal de lots vidés pour une file durant un recalcul. Ce qui reste en
    /// file est repris au recalcul suivant.
    /// </summary>
    private const int MaxBatchesPerRefresh = 40;

    public AnalyticsOnDemandRefresher(
        Func<AppDbContext> dbContextFactory,
        IAnalyticsProgressReporter reporter)
    {
        _factory  = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _reporter = reporter ?? throw new ArgumentNullException(nameof(reporter));

        var opts = new StatistiquesOptions();
        // Both aggregators share one options instance built here, so the default
        // StatistiquesOptions settings always apply and callers cannot change them.
        _ventes = new FaitVentesAggregator(_factory, opts, reporter);
        _achats = new AchatsAggregator(_factory, opts, reporter);
    }

    public async Task RefreshNowAsync(CancellationToken ct = default)
    {
        // Un échec sur une file est signalé sans empêcher le vidage de l'autre.
        await ExecuterAsync("ventes", () => DrainToEmptyAsync(
            () => AnyPendingAsync(c => c.AnalyticsRecomputeQueue.AnyAsync(ct)),
            () => _ventes.DrainOnceAsync(ct), ct));
        // Achats runs after ventes finishes, success or not; cancellation inside ventes is
        // swallowed, but the token then stops the achats loop before its first batch.
        await ExecuterAsync("achats", () => DrainToEmptyAsync(
            () => AnyPendingAsync(c => c.AchatsRecomputeQueue.AnyAsync(ct)),
            () => _achats.DrainOnceAsync(ct), ct));

        // Cancellation is swallowed with no report, so a cancelled refresh ends silently instead
        // of showing an error.
        async Task ExecuterAsync(string quoi, Func<Task> drain)
        {
            try
            {
                await drain();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _reporter.Report(new AnalyticsProgressEventArgs
                {
                    Phase = AnalyticsPhase.Idle,
                    HasError = true,
                    ErrorMessage = "Recalcul " + quoi + " impossible : " + Racine(ex).Message
                });
            }
        }
    }

    /// <summary>
    /// Passage complet des ventes puis des achats. Renvoie faux si un passage complet est déjà en
    /// cours.
    /// </summary>
    public async Task<bool> RecalculerToutAsync(CancellationToken ct = default)
    {
        // Zero timeout: a second caller gets false at once instead of waiting. The semaphore is
        // static, so this holds across every instance in the process.
        if (!await RecalculEnCours.WaitAsync(0, ct))
            return false;

        string? erreur = null;
        try
        {
            _reporter.Report(new AnalyticsProgressEventArgs { Phase = AnalyticsPhase.FullPass });

            // Each pass records only the first error (??=), so a ventes failure still lets achats
            // run and the message names the earliest failure.
            await PasseAsync("ventes", () => _ventes.FullPassAsync(ct));
            await PasseAsync("achats", () => _achats.FullPassAsync(ct));

            // A single final report: an error shows as Idle with HasError, otherwise FullPassDone.
            _reporter.Report(erreur != null
                ? new AnalyticsProgressEventArgs { Phase = AnalyticsPhase.Idle, HasError = true, ErrorMessage = erreur }
                : new AnalyticsProgressEventArgs { Phase = AnalyticsPhase.FullPassDone });
            return true;
        }
        finally
        {
            RecalculEnCours.Release();
        }

        async Task PasseAsync(string quoi, Func<Task> passe)
        {
            try
            {
                await passe();
            }
            catch (OperationCanceledException)
            {
                erreur ??= "Recalcul complet interrompu.";
            }
            catch (Exception ex)
            {
                erreur ??= "Recalcul complet des " + quoi + " impossible : " + Racine(ex).Message;
            }
        }
    }

    /// <summary>
    /// Follows InnerException to the deepest one, so the message shows the underlying database
    /// error instead of a wrapper.
    /// </summary>
    private static Exception Racine(Exception ex)
    {
        while (ex?.InnerException != null)
            ex = ex.InnerException;
        return ex;
    }

    /// <summary>
    /// Vide une file tant qu'elle contient des lignes, dans la limite de MaxBatchesPerRefresh lots.
    /// </summary>
    private static async Task DrainToEmptyAsync(
        Func<Task<bool>> hasPending, Func<Task> drainOnce, CancellationToken ct)
    {
        var lot = 0;
        // The pending check runs before every batch, so an empty queue costs one query and no
        // drain. After 40 batches the rest waits for the next refresh.
        while (lot < MaxBatchesPerRefresh && !ct.IsCancellationRequested && await hasPending())
        {
            await drainOnce();
            lot++;
        }
    }

    private async Task<bool> AnyPendingAsync(Func<AppDbContext, Task<bool>> probe)
    {
        // Un contexte propre, refermé aussitôt la lecture terminée.
        using var ctx = _factory();
        return await probe(ctx);
    }

    /// <summary>
    /// Count 1 with maximum 1: at most one full pass at a time in this process; other machines rely
    /// on AnalyticsVerrou.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim RecalculEnCours = new(1, 1);

}
