/*
 * Tests the duplicate-client merge against the shared PgDatabase fixture. Two clients and an open
 * session are seeded through Donnees, and a cash entry is attached to the duplicate.
 * ClientsRepository.MergeClientsAsync is then checked for what it deletes, what it repoints to the
 * principal, and which inputs it refuses.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Clients.Notes;
using DalvoNo.Modules.Clients.Services;

namespace People.Tests;

/// <summary>Fiche client : fusion des doublons.</summary>
public class ClientsFusionTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public ClientsFusionTests(PgDatabase db) => _db = db;

    [Fact]
    public async Task Merging_moves_the_duplicate_cash_history_to_the_principal_and_deletes_it()
    {
        var principal = await Donnees.ClientAsync(_db);
        // The copy gets a differently spelled name. Only its id is passed to the merge below, so
        // the names play no part in choosing rows.
        var copie = await Donnees.ClientAsync(_db, "Benali", "Karim ");
        var session = await Donnees.SessionOuverteAsync(_db);
        await using (var ctx = _db.Contexte())
        {
            ctx.Add(new OperationCaisseSet
            {
                SessionSetId = session.Id, ClientSetId = copie.Id, Date = DateTime.Now, Montant = 1200m,
                TypeOperationCaisse = TypeOperationCaisse.Entree, MotifOperationCaisse = MotifOperationCaisse.VersementSurCreditClient,
            });
            await ctx.SaveChangesAsync();
        }

        // The principal's own id is in the copy list, yet only one copy is counted and deleted, so
        // the kept client is skipped when listed as a copy.
        var result = await new ClientsRepository(_db.Fabrique).MergeClientsAsync(principal.Id, [copie.Id, principal.Id]);

        Assert.Equal(1, result.CopiesDeleted);
        Assert.Equal(1, result.OperationsRepointed);
        await using var verif = _db.Contexte();
        Assert.False(await verif.Set<ClientSet>().AnyAsync(c => c.Id == copie.Id));
        // Only the seeded operation belongs to either client, so a count of exactly 1 shows it was
        // repointed, neither lost nor duplicated.
        Assert.Equal(1, await verif.Set<OperationCaisseSet>().CountAsync(o => o.ClientSetId == principal.Id));
    }

    [Fact]
    public async Task Merging_nothing_or_an_unknown_client_is_refused()
    {
        var principal = await Donnees.ClientAsync(_db);
        var repo = new ClientsRepository(_db.Fabrique);

        // A list holding only the principal leaves nothing to merge, and int.MaxValue is an id no
        // client has. Both must throw instead of returning an empty result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.MergeClientsAsync(principal.Id, [principal.Id]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.MergeClientsAsync(principal.Id, [int.MaxValue]));
    }
}
