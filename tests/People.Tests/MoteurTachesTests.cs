/*
 * Runs the task engine twice with a single deadline watcher. The first forced pass turns a
 * deadline due today into a task keyed by EcheancesReglementaires.Cle. Once that task is declared
 * done, the second pass moves the deadline one period ahead and records its completion without
 * creating another task. Alert headers go to a local list instead of a real channel.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Taches;
using DalvoNo.Modules.Taches.Reglementation;

namespace People.Tests;

/// <summary>Échéancier, moteur : une échéance due devient une tâche ; faite, elle est reportée.</summary>
public class MoteurTachesTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public MoteurTachesTests(PgDatabase db) => _db = db;

    [Fact]
    public async Task A_due_deadline_becomes_a_task_and_once_done_moves_to_the_next_period()
    {
        // The engine is switched on in its settings before it is built and run.
        await new TachesReglages(_db.Contexte).ActiverAsync(true);
        var echeance = new EcheanceReglementaireSet
        {
            Libelle = "Déclaration G50", Categorie = "Fiscal", Mode = EcheancesReglementaires.ModeEcheance,
            ProchaineEcheance = DateTime.Today, PeriodiciteMois = 1, Destinataire = "equipe",
            PreuveExigee = PreuvesTache.Aucune, CreeLe = DateTime.Now, ModifieLe = DateTime.Now,
        };
        await using (var ctx = _db.Contexte()) { ctx.Add(echeance); await ctx.SaveChangesAsync(); }
        var cle = EcheancesReglementaires.Cle(echeance);
        var alertes = new List<string>();
        // The alert delegate only collects headers and completes at once, so no message leaves the
        // test.
        var moteur = new MoteurTaches(_db.Contexte, new IVeilleurTaches[] { new VeilleurEcheances() },
            (entete, _) => { alertes.Add(entete); return Task.CompletedTask; });

        // forcer: true is passed on both passes. Executee must be true, and the report's ToString
        // is shown as the failure message if not.
        var rapport = await moteur.PasserAsync(DateTime.Now, forcer: true);

        Assert.True(rapport.Executee, rapport.ToString());
        Guid tache;
        await using (var ctx = _db.Contexte())
            tache = (await ctx.Taches.SingleAsync(t => t.Cle == cle)).Id;

        await new TachesService(_db.Contexte).DeclarerFaiteAsync(tache, "déposée", ActeurTache.Titulaire);
        await moteur.PasserAsync(DateTime.Now, forcer: true);

        await using (var ctx = _db.Contexte())
        {
            var e = await ctx.EcheancesReglementaires.SingleAsync(x => x.Id == echeance.Id);
            // A period of 1 month starting today gives today plus one month as the next deadline.
            Assert.Equal(DateTime.Today.AddMonths(1), e.ProchaineEcheance);
            Assert.NotNull(e.DerniereRealisation);
            // Task keys for a deadline start with "regl:", its id and a colon. Exactly one such
            // key means the second pass made no task for the next, not yet due, period.
            Assert.Equal(1, await ctx.Taches.CountAsync(t => t.Cle != null && t.Cle.StartsWith("regl:" + echeance.Id + ":")));
        }
    }
}
