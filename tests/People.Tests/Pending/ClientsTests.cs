using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Clients.Notes;
using DalvoNo.Modules.Clients.Services;

namespace People.Tests;

/// <summary>Jobs 46 (fiche client : fusion, téléphone) et 49 (notes du client).</summary>
public class ClientsTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public ClientsTests(PgDatabase db) => _db = db;

    [Fact]
    public async Task Merging_moves_the_duplicate_cash_history_to_the_principal_and_deletes_it()
    {
        var principal = await Donnees.ClientAsync(_db);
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

        var result = await new ClientsRepository(_db.Fabrique).MergeClientsAsync(principal.Id, [copie.Id, principal.Id]);

        Assert.Equal(1, result.CopiesDeleted);
        Assert.Equal(1, result.OperationsRepointed);
        await using var verif = _db.Contexte();
        Assert.False(await verif.Set<ClientSet>().AnyAsync(c => c.Id == copie.Id));
        Assert.Equal(1, await verif.Set<OperationCaisseSet>().CountAsync(o => o.ClientSetId == principal.Id));
    }

    [Fact]
    public async Task Merging_nothing_or_an_unknown_client_is_refused()
    {
        var principal = await Donnees.ClientAsync(_db);
        var repo = new ClientsRepository(_db.Fabrique);

        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.MergeClientsAsync(principal.Id, [principal.Id]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.MergeClientsAsync(principal.Id, [int.MaxValue]));
    }

    [Fact]
    public async Task Phone_and_notes_are_kept_on_the_client()
    {
        var client = await Donnees.ClientAsync(_db);
        var telephone = new ClientPhoneService(_db.Fabrique);
        await telephone.SavePhoneAsync(client.Id, "0555 12 34 56");
        Assert.Equal("0555 12 34 56", await telephone.GetPhoneAsync(client.Id));
        Assert.Null(await telephone.GetPhoneAsync(0));

        var notes = new ClientNotesRepository(_db.Fabrique);
        var note = await notes.AjouterNoteAsync(client.Id, "Allergique à la pénicilline", "Amine");
        Assert.Equal((1, 0), await notes.CompterAsync(client.Id));
        await notes.SupprimerNoteAsync(note.Id);
        Assert.Empty(await notes.GetNotesAsync(client.Id));
    }
}
