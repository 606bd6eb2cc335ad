/*
 * Tests cancelling a cash operation by a counter-entry. AnnulationOperationCaisseService is built
 * with a scripted PIN gate, and a withdrawal is seeded in an open session. The outcome is read
 * from the row that points back through OperationAnnuleeId. Cancelling works only once, a
 * cancellation cannot itself be cancelled, and a refused PIN or an unknown id writes nothing.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace People.Tests;

/// <summary>Opérations de caisse : annulation par contrepassation.</summary>
public class OperationsCaisseTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public OperationsCaisseTests(PgDatabase db) => _db = db;

    /// <summary>
    /// Each call builds a new service with the given gate, so a gate's prompt count covers only the
    /// calls made with it.
    /// </summary>
    private AnnulationOperationCaisseService Service(PinRepondu pin) =>
        new(_db.Fabrique, new Repository<OperationCaisseSet>(_db.Fabrique), null!, pin, null!);

    private async Task<OperationCaisseSet> RetraitAsync(int sessionId, decimal montant)
    {
        await using var ctx = _db.Contexte();
        var op = new OperationCaisseSet
        {
            SessionSetId = sessionId, Date = DateTime.Now, Montant = montant,
            TypeOperationCaisse = TypeOperationCaisse.Sortie, MotifOperationCaisse = MotifOperationCaisse.RetraitCaisse,
        };
        ctx.Add(op);
        await ctx.SaveChangesAsync();
        return op;
    }

    [Fact]
    public async Task A_withdrawal_is_cancelled_by_its_opposite_entry_once_only()
    {
        var session = await Donnees.SessionOuverteAsync(_db);
        var retrait = await RetraitAsync(session.Id, 2000m);

        // A successful cancellation returns true and writes a row of the same type with the
        // opposite amount: the 2000 withdrawal gets a Sortie of -2000, not an Entree.
        Assert.True(await Service(new PinRepondu(true)).AnnulerAsync(retrait.Id, "erreur de saisie"));

        await using var ctx = _db.Contexte();
        var inverse = await ctx.Set<OperationCaisseSet>().SingleAsync(o => o.OperationAnnuleeId == retrait.Id);
        Assert.Equal(-2000m, inverse.Montant);
        Assert.Equal(TypeOperationCaisse.Sortie, inverse.TypeOperationCaisse);
        // The reason passed to AnnulerAsync is stored in the counter-entry's observation.
        Assert.Contains("erreur de saisie", inverse.Observation);

        // Déjà annulée : refusée, et l'annulation elle-même ne s'annule pas.
        Assert.False(await Service(new PinRepondu(true)).AnnulerAsync(retrait.Id));
        Assert.False(await Service(new PinRepondu(true)).AnnulerAsync(inverse.Id));
    }

    [Fact]
    public async Task A_refused_pin_or_an_unknown_operation_writes_nothing()
    {
        var session = await Donnees.SessionOuverteAsync(_db);
        var retrait = await RetraitAsync(session.Id, 700m);
        var pin = new PinRepondu(false);

        Assert.False(await Service(pin).AnnulerAsync(retrait.Id));
        // The gate was asked exactly once, and its refusal ends the cancellation before any row is
        // written.
        Assert.Equal(1, pin.Demandes);
        // int.MaxValue is an id no operation has, so the call returns false even with the PIN
        // accepted.
        Assert.False(await Service(new PinRepondu(true)).AnnulerAsync(int.MaxValue));

        await using var ctx = _db.Contexte();
        Assert.False(await ctx.Set<OperationCaisseSet>().AnyAsync(o => o.OperationAnnuleeId == retrait.Id));
    }
}
