/*
 * Shared test helpers. PinRepondu is a scripted PIN gate that counts every prompt and returns a
 * fixed answer. Donnees seeds clients and open cash sessions, each in its own short-lived context,
 * and returns the saved entity with its generated Id.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Services;

namespace People.Tests;

/// <summary>Gate that answers as the employee would at the PIN prompt.</summary>
internal sealed class PinRepondu(bool accepte) : ICriticalActionGate
{
    /// <summary>
    /// Both the async and the sync prompt increment the count, so a test can check the gate was
    /// asked exactly once whichever path the service takes.
    /// </summary>
    public int Demandes { get; private set; }
    public Task<bool> RequireAsync(string resource = null, string action = null) { Demandes++; return Task.FromResult(accepte); }
    public bool RequireIdentity(string resource = null, string action = null) { Demandes++; return accepte; }
}

internal static class Donnees
{
    public static async Task<SessionSet> SessionOuverteAsync(PgDatabase db, decimal fond = 0m)
    {
        await using var ctx = db.Contexte();
        // A fresh Guid serial gives each seeded station a distinct serial number, so stations
        // seeded by other tests in the shared database never share it.
        var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse", IsCaisse = true };
        ctx.Add(poste);
        await ctx.SaveChangesAsync();
        // No DateCloture is set, which is what leaves the session open.
        var session = new SessionSet { PosteSetId = poste.Id, DateOuverture = DateTime.Now, FondCaisse = fond };
        ctx.Add(session);
        await ctx.SaveChangesAsync();
        return session;
    }

    public static async Task<ClientSet> ClientAsync(PgDatabase db, string nom = "BENALI", string prenom = "Karim")
    {
        await using var ctx = db.Contexte();
        var client = new ClientSet { Nom = nom, Prenom = prenom, Actif = true };
        ctx.Add(client);
        await ctx.SaveChangesAsync();
        return client;
    }
}
