/*
 * Tests merging stations that share a serial number. PosteAsync and SessionAsync seed stations and
 * sessions; a station can be attached to a cash station through PosteCaisseId. PostesRepository
 * lists merge candidates with how many stations are attached to each. MergePostesAsync moves
 * sessions and attachments to the kept station and deletes the copies. Each test uses a fresh
 * serial so its stations never match another test's rows.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Postes;

namespace People.Tests;

/// <summary>Postes et caisses : fusion des doublons d'un même appareil.</summary>
public class PostesTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public PostesTests(PgDatabase db) => _db = db;

    /// <summary>
    /// When caisseId is given, the new station is attached to that cash station through
    /// PosteCaisseId.
    /// </summary>
    private async Task<PosteSet> PosteAsync(string nom, string sn, int? caisseId = null)
    {
        await using var ctx = _db.Contexte();
        var p = new PosteSet { NomPC = nom, NumeroSerie = sn, NomCaisse = nom, PosteCaisseId = caisseId };
        ctx.Add(p);
        await ctx.SaveChangesAsync();
        return p;
    }

    private async Task<SessionSet> SessionAsync(int posteId, bool ouverte)
    {
        await using var ctx = _db.Contexte();
        // The session was opened three hours ago. An open one has no DateCloture, and a closed one
        // is closed now.
        var s = new SessionSet { PosteSetId = posteId, DateOuverture = DateTime.Now.AddHours(-3), DateCloture = ouverte ? null : DateTime.Now };
        ctx.Add(s);
        await ctx.SaveChangesAsync();
        return s;
    }

    [Fact]
    public async Task Merging_moves_sessions_and_attached_stations_to_the_kept_one_and_deletes_the_copy()
    {
        var sn = Guid.NewGuid().ToString("N");
        var garde = await PosteAsync("PC-A", sn);
        var copie = await PosteAsync("PC-A (2)", sn);
        var rattache = await PosteAsync("PC-B", Guid.NewGuid().ToString("N"), copie.Id);
        var ancienne = await SessionAsync(copie.Id, ouverte: false);
        var repo = new PostesRepository(_db.Fabrique);

        var candidats = await repo.GetMergeCandidatesAsync();
        // Rattaches counts the stations whose PosteCaisseId points at the candidate: here one, the
        // PC-B station.
        Assert.Equal(1, candidats.Single(c => c.Id == copie.Id).Rattaches);

        // The kept id is also listed and is not treated as a copy.
        var r = await repo.MergePostesAsync(garde.Id, new[] { garde.Id, copie.Id });

        // There is one copy, one session on it and one station attached to it, so each position of
        // the result is 1.
        Assert.Equal(new PosteMergeResult(1, 1, 1), r);
        await using var ctx = _db.Contexte();
        Assert.False(await ctx.Set<PosteSet>().AnyAsync(p => p.Id == copie.Id));
        Assert.Equal(garde.Id, (await ctx.Set<SessionSet>().SingleAsync(s => s.Id == ancienne.Id)).PosteSetId);
        Assert.Equal(garde.Id, (await ctx.Set<PosteSet>().SingleAsync(p => p.Id == rattache.Id)).PosteCaisseId);
    }

    [Fact]
    public async Task Merging_a_copy_that_the_kept_station_is_attached_to_unlinks_the_kept_station()
    {
        var sn = Guid.NewGuid().ToString("N");
        var copie = await PosteAsync("PC-D (2)", sn);
        // The kept station is itself attached to the copy. The merge clears its PosteCaisseId
        // instead of leaving a link to the deleted row.
        var garde = await PosteAsync("PC-D", sn, copie.Id);
        var repo = new PostesRepository(_db.Fabrique);

        await repo.MergePostesAsync(garde.Id, new[] { copie.Id });

        await using var ctx = _db.Contexte();
        Assert.Null((await ctx.Set<PosteSet>().SingleAsync(p => p.Id == garde.Id)).PosteCaisseId);
        Assert.False(await ctx.Set<PosteSet>().AnyAsync(p => p.Id == copie.Id));
    }

    [Fact]
    public async Task A_copy_with_an_open_session_or_the_current_station_is_not_merged()
    {
        var sn = Guid.NewGuid().ToString("N");
        var garde = await PosteAsync("PC-C", sn);
        var ouverte = await PosteAsync("PC-C (2)", sn);
        var courant = await PosteAsync("PC-C (3)", sn);
        await SessionAsync(ouverte.Id, ouverte: true);
        var repo = new PostesRepository(_db.Fabrique);

        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.MergePostesAsync(garde.Id, new[] { ouverte.Id }));
        // The third argument names the current station. A copy with an open session, a copy that
        // is the current station, and a list with only the kept id must each throw. The count of
        // three afterwards shows that none of these calls deleted anything.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.MergePostesAsync(garde.Id, new[] { courant.Id }, courant.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.MergePostesAsync(garde.Id, new[] { garde.Id }));

        await using var ctx = _db.Contexte();
        Assert.Equal(3, await ctx.Set<PosteSet>().CountAsync(p => p.NumeroSerie == sn));
    }
}
