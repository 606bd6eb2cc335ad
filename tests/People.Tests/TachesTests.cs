/*
 * Covers tasks from creation to follow-up. TachesService writes and TachesLectures reads, and both
 * get the same context factory. One employee receives three tasks: a team task with no recipient,
 * a priority-2 task addressed to that employee and a task for the holder. The test then checks the
 * employee's list, its counts, the seen marking and the day's follow-up. PrendreTacheTests checks
 * that a task needing admin validation, once declared done, stays waiting and cannot be taken
 * again.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Taches;

namespace People.Tests;

/// <summary>Tableau des tâches, mes tâches : créer, lire pour l'employé, marquer vu, suivre.</summary>
public class TachesTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public TachesTests(PgDatabase db) => _db = db;

    /// <summary>
    /// Each employee gets a role of its own whose Code is the given first name, so calls with
    /// different names do not clash.
    /// </summary>
    private async Task<EmployeSet> EmployeAsync(string prenom)
    {
        await using var ctx = _db.Contexte();
        var role = new RoleSet { Nom = "Vendeur " + prenom, Code = prenom, Description = "" };
        ctx.Add(role);
        await ctx.SaveChangesAsync();
        var e = new EmployeSet { Nom = "TEST", Prenom = prenom, Actif = true, RoleId = role.Id };
        ctx.Add(e);
        await ctx.SaveChangesAsync();
        return e;
    }

    [Fact]
    public async Task A_team_task_reaches_each_employee_is_marked_seen_once_and_shows_in_the_follow_up()
    {
        var amine = await EmployeAsync("Amine");
        var service = new TachesService(_db.Contexte);
        var lectures = new TachesLectures(_db.Contexte);
        // No Destinataire makes this a team task, which reaches every employee.
        var equipe = await service.CreerAsync(new NouvelleTache { Titre = "Ranger la réserve" }, ActeurTache.Titulaire);
        var urgente = await service.CreerAsync(new NouvelleTache { Titre = "Appeler le grossiste", Priorite = 2,
            Destinataire = DestinataireTache.Employe(amine.Id) }, ActeurTache.Titulaire);
        var titulaire = await service.CreerAsync(new NouvelleTache { Titre = "Signer le registre",
            Destinataire = DestinataireTache.Titulaire }, ActeurTache.Titulaire);

        var miennes = await lectures.MesTachesAsync(amine.Id);
        // The priority-2 task comes before the team task even though it was created after it.
        Assert.Equal(new[] { urgente, equipe }, miennes.Select(t => t.Id).ToArray());
        // The team task, second in the list, is flagged as one to take.
        Assert.True(miennes[1].APrendre);
        Assert.Equal((2, 1), await lectures.CompterMesTachesAsync(amine.Id));
        // A null employee Id reads the holder's tasks, so only the task addressed to the holder
        // comes back.
        Assert.Equal(new[] { titulaire }, (await lectures.MesTachesAsync(null)).Select(t => t.Id).ToArray());

        await service.MarquerVuesAsync(new[] { urgente }, amine.Id);
        // Marking the same task seen a second time must not add a second "Vue" event.
        await service.MarquerVuesAsync(new[] { urgente }, amine.Id);
        await using (var ctx = _db.Contexte())
            Assert.Equal(1, await ctx.TacheEvenements.CountAsync(e => e.TacheId == urgente && e.Type == "Vue"));

        // Today's follow-up lists all three tasks. The employee's row expects one open task and
        // none unseen once the urgent task is marked seen.
        var suivi = await lectures.SuiviAsync(DateTime.Today);
        Assert.Equal(3, suivi.Taches.Count);
        var ligne = suivi.Employes.Single(e => e.EmployeId == amine.Id);
        Assert.Equal((1, 0), (ligne.Ouvertes, ligne.NonVues));
    }
}

/// <summary>Taking a task: one waiting for the owner's validation is not put back in progress.</summary>
public class PrendreTacheTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task A_task_waiting_for_validation_is_not_taken_back_in_progress()
    {
        var sami = new EmployeSet { Nom = "TEST", Prenom = "Sami", Actif = true };
        await using (var ctx = db.Contexte())
        {
            ctx.Add(sami);
            await ctx.SaveChangesAsync();
        }
        var service = new TachesService(db.Contexte);
        // ValidationAdmin sends the task to AValider once it is declared done, not straight to
        // done.
        var id = await service.CreerAsync(new NouvelleTache { Titre = "Compter la caisse", ValidationAdmin = true,
            Destinataire = DestinataireTache.Employe(sami.Id) }, ActeurTache.Titulaire);
        var moi = ActeurTache.Employe(sami.Id, "Sami");
        await service.PrendreAsync(id, moi);
        await service.DeclarerFaiteAsync(id, "Caisse comptée", moi);

        // Taking the task again is refused, and the stored status is still AValider.
        await Assert.ThrowsAsync<TacheRefuseeException>(() => service.PrendreAsync(id, moi));
        await using var lecture = db.Contexte();
        Assert.Equal(StatutsTache.AValider, (await lecture.Taches.SingleAsync(t => t.Id == id)).Statut);
    }
}
