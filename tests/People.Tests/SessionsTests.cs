/*
 * Drives the cash-session repository through opening, closing, recounting and reopening, and
 * checks the journal totals of one session. OuvrirAsync creates a new till with a random serial
 * number for each session, so each test starts with a till that has a single open session.
 * ClotureSession and RecloturerSession update the SessionSet instance they receive, and the
 * assertions read that instance directly. The refusal test adds a newer open session on the same
 * till to block a reopening.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

namespace People.Tests;

/// <summary>Sessions de caisse : clôture à l'aveugle, re-clôture, réouverture.</summary>
public class SessionsTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public SessionsTests(PgDatabase db) => _db = db;

    /// <summary>
    /// The till is saved first so its generated Id can be set as the session's PosteSetId.
    /// </summary>
    private async Task<SessionSet> OuvrirAsync(decimal fond, DateTime ouverture)
    {
        await using var ctx = _db.Contexte();
        var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse 1", IsCaisse = true };
        ctx.Add(poste);
        await ctx.SaveChangesAsync();
        var session = new SessionSet { PosteSetId = poste.Id, DateOuverture = ouverture, FondCaisse = fond };
        ctx.Add(session);
        await ctx.SaveChangesAsync();
        return session;
    }

    [Fact]
    public async Task Closing_stores_the_count_above_the_float_and_a_recount_keeps_a_history_line()
    {
        var repo = new SessionRepository(_db.Fabrique);
        // A float of 5000, opened eight hours earlier.
        var session = await OuvrirAsync(5000m, DateTime.Now.AddHours(-8));
        Assert.NotNull(await repo.GetSessionOuverteAsync(session.PosteSetId));

        // A count of 15000 against a float of 5000 is stored as MontantCloture 10000, which is the
        // count minus the float.
        await repo.ClotureSession(session, 15000m, null, "fin de journée");

        Assert.NotNull(session.DateCloture);
        Assert.Equal(10000m, session.MontantCloture);
        Assert.False(await repo.EstToujoursOuverteAsync(session.Id));

        // A recount of 14800 returns the previous count of 15000 (stored 10000 plus the 5000
        // float). It stores 14800 − 5000 = 9800 and appends the reason to Observations.
        var ancien = await repo.RecloturerSession(session, 14800m, "erreur de comptage");
        Assert.Equal(15000m, ancien);
        Assert.Equal(9800m, session.MontantCloture);
        Assert.Contains("Motif : erreur de comptage", session.Observations);
    }

    [Fact]
    public async Task Recount_of_an_open_session_and_reopening_behind_a_newer_one_are_refused()
    {
        var repo = new SessionRepository(_db.Fabrique);
        var ancienne = await OuvrirAsync(0m, DateTime.Now.AddDays(-1));
        // A session that was never closed cannot be recounted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.RecloturerSession(ancienne, 100m, "x"));

        await repo.ClotureSession(ancienne, 100m, null, null);
        await using (var ctx = _db.Contexte())
        {
            // A newer session is left open on the same till. Reopening the older one must then
            // fail with the "already an open session" message.
            ctx.Add(new SessionSet { PosteSetId = ancienne.PosteSetId, DateOuverture = DateTime.Now, FondCaisse = 0m });
            await ctx.SaveChangesAsync();
        }

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => repo.ReouvrirSession(ancienne, "correction"));
        Assert.Contains("déjà une session ouverte", ex.Message);
    }

    [Fact]
    public async Task Journal_totals_count_this_sessions_entries_exits_and_card_share_only()
    {
        var session = await OuvrirAsync(1000m, DateTime.Now.AddHours(-2));
        await using (var ctx = _db.Contexte())
        {
            // A second session on the same till. Its 9999 entry must not leak into the totals of
            // the first.
            var autre = new SessionSet { PosteSetId = session.PosteSetId, DateOuverture = DateTime.Now.AddDays(-1), FondCaisse = 0m };
            ctx.Add(autre);
            await ctx.SaveChangesAsync();
            // All operations share one motive, because the expected totals depend only on type,
            // amount and card share.
            OperationCaisseSet Op(int sessionId, TypeOperationCaisse type, decimal montant, decimal tpe = 0m) => new()
            {
                SessionSetId = sessionId, Date = DateTime.Now, Montant = montant, MontantTPE = tpe,
                TypeOperationCaisse = type, MotifOperationCaisse = MotifOperationCaisse.RetraitCaisse,
            };
            ctx.AddRange(Op(session.Id, TypeOperationCaisse.Entree, 3000m, 1200m), Op(session.Id, TypeOperationCaisse.Entree, 500m),
                Op(session.Id, TypeOperationCaisse.Sortie, 800m), Op(autre.Id, TypeOperationCaisse.Entree, 9999m, 9999m));
            await ctx.SaveChangesAsync();
        }

        var (entrees, sorties, tpe) = await new SessionRepository(_db.Fabrique).GetTotaux(session.Id);

        // Entries are 3000 + 500 = 3500 and exits are 800. The card share is the 1200 on the first
        // entry, and the other session's 9999 counts nowhere.
        Assert.Equal((3500m, 800m, 1200m), (entrees, sorties, tpe));
    }
}
