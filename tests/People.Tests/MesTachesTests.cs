/*
 * Drives MesTachesViewModel as the task window does. Tasks are created through TachesService,
 * loaded for one employee, then taken and marked done through the card commands, and finally
 * reloaded for the owner. Command results are not awaited by the test. It polls the view model's
 * Info and Erreur messages before asserting.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Taches;
using DalvoNo.Modules.Taches.Poste;

namespace People.Tests;

/// <summary>My tasks: the window's view model lists the employee's (or the owner's) tasks; its cards take and finish one.</summary>
public class MesTachesTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public MesTachesTests(PgDatabase db) => _db = db;

    /// <summary>
    /// Polls every 50 ms for at most 200 rounds, about ten seconds. It returns silently on timeout
    /// so the next assertion reports the failure.
    /// </summary>
    private static async Task AttendreAsync(Func<bool> fini)
    {
        for (var i = 0; i < 200 && !fini(); i++) await Task.Delay(50);
    }

    [Fact]
    public async Task L_employe_voit_ses_taches_en_prend_une_puis_la_declare_faite()
    {
        EmployeSet amine;
        await using (var ctx = _db.Contexte())
        {
            amine = new EmployeSet { Nom = "TEST", Prenom = "Amine", Actif = true };
            ctx.Add(amine);
            await ctx.SaveChangesAsync();
        }
        var service = new TachesService(_db.Contexte);
        // The task with no Destinataire is offered to the employee. The second is addressed to the
        // owner and must not appear in the employee's list.
        var equipe = await service.CreerAsync(new NouvelleTache { Titre = "Ranger la réserve" }, ActeurTache.Titulaire);
        await service.CreerAsync(new NouvelleTache { Titre = "Signer le registre", Destinataire = DestinataireTache.Titulaire }, ActeurTache.Titulaire);
        // As TachesPosteService builds it; security and assistant are read only by other gestures.
        var vm = new MesTachesViewModel(new TachesLectures(_db.Contexte), service, null!, null);

        await vm.ChargerAsync(amine.Id, "Amine");
        Assert.Equal("Mes tâches — Amine", vm.Titre);
        var carte = Assert.Single(vm.Taches);
        // APrendre is true while nobody has taken the task yet.
        Assert.Equal((equipe, true), (carte.Ligne.Id, carte.Ligne.APrendre));

        // The command is not awaited here; the test waits for the view model to post a message
        // instead.
        carte.PrendreCommand.Execute();
        await AttendreAsync(() => vm.Info is not null || vm.Erreur is not null);
        Assert.Equal("Tâche prise", vm.Info);
        carte = Assert.Single(vm.Taches);
        Assert.Equal((StatutsTache.EnCours, false), (carte.Ligne.Statut, carte.Ligne.APrendre));

        // The comment is set on the card before FaiteCommand runs, so it goes with the completion.
        carte.Commentaire = "Réserve rangée";
        carte.FaiteCommand.Execute();
        await AttendreAsync(() => vm.Info == "Tâche déclarée faite" || vm.Erreur is not null);
        Assert.Null(vm.Erreur);
        // A finished task leaves the employee's list, and its record names the employee both as
        // the one who took it and the one who finished it.
        Assert.Empty(vm.Taches);
        await using (var ctx = _db.Contexte())
        {
            var t = await ctx.Taches.SingleAsync(x => x.Id == equipe);
            Assert.Equal((StatutsTache.Faite, amine.Id, amine.Id), (t.Statut, t.PriseParEmployeId, t.TermineeParEmployeId));
        }

        // A null employee and name load the owner's view, which lists only the task addressed to
        // the owner.
        await vm.ChargerAsync(null, null);
        Assert.Equal("Tâches du titulaire", vm.Titre);
        Assert.Equal("Signer le registre", Assert.Single(vm.Taches).Ligne.Titre);
    }
}
