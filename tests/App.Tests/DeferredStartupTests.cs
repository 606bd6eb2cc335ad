/*
 * Checks DeferredStartup's queue. Jobs enqueued before Demarrer wait and then run in order, and a
 * throwing job is reported through Echec by its name without stopping the jobs after it. A job
 * enqueued after the start still runs, after the earlier ones.
 */
using DalvoNo.Modules.Core.Services;

namespace App.Tests;

public class DeferredStartupTests
{
    [Fact]
    public async Task Les_travaux_attendent_le_demarrage_passent_dans_l_ordre_et_un_echec_n_arrete_pas_les_suivants()
    {
        var faits = new List<string>();
        var echecs = new List<string>();
        // DeferredStartup is static, so this handler stays subscribed for the rest of the test
        // process.
        DeferredStartup.Echec += (nom, _) => echecs.Add(nom);

        DeferredStartup.Enqueue("a", () => faits.Add("a"));
        DeferredStartup.Enqueue("b", () => throw new InvalidOperationException("panne"));
        DeferredStartup.Enqueue("c", () => faits.Add("c"));
        Assert.Empty(faits);

        await DeferredStartup.Demarrer();
        Assert.Equal(["a", "c"], faits);
        Assert.Equal(["b"], echecs);

        // Déposé après le démarrage : part aussitôt, après les précédents.
        DeferredStartup.Enqueue("d", () => faits.Add("d"));
        // Demarrer is awaited again before the check, so job d is expected to have run by then.
        await DeferredStartup.Demarrer();
        Assert.Equal(["a", "c", "d"], faits);
    }
}
