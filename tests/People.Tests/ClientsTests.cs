/*
 * Stores a phone number and a note on a client through the client-form services, in a database the
 * class fixture builds. Then it reads both back.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Clients.Notes;
using DalvoNo.Modules.Clients.Services;

namespace People.Tests;

/// <summary>Fiche client (téléphone) et notes du client.</summary>
public class ClientsTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public ClientsTests(PgDatabase db) => _db = db;

    [Fact]
    public async Task Phone_and_notes_are_kept_on_the_client()
    {
        var client = await Donnees.ClientAsync(_db);
        var telephone = new ClientPhoneService(_db.Fabrique);
        await telephone.SavePhoneAsync(client.Id, "0555 12 34 56");
        Assert.Equal("0555 12 34 56", await telephone.GetPhoneAsync(client.Id));
        // A client id of 0 matches no client, so the stored phone is null.
        Assert.Null(await telephone.GetPhoneAsync(0));

        var notes = new ClientNotesRepository(_db.Fabrique);
        var note = await notes.AjouterNoteAsync(client.Id, "Allergique à la pénicilline", "Amine");
        // The count the notes badge of the client form shows, through the service it resolves.
        Assert.Equal((1, 0), await new ClientNotesService(notes).CompterAsync(client.Id));
        // Deleting the only note leaves the client with none.
        await notes.SupprimerNoteAsync(note.Id);
        Assert.Empty(await notes.GetNotesAsync(client.Id));
    }
}
