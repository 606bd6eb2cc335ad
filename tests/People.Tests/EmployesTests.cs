/*
 * Checks the working-hours rule behind PIN use and session locking. EmploiDuTempsService reads an
 * employee's JourTravailSet rows from the database, and EmploiDuTempsEvaluateur applies such rows
 * to a moment without any database. VerrouillageSessionSurveillance combines those hours with the
 * inactivity delay read from ParametresCache. That cache is static, so each test sets it before
 * building the monitor.
 */
using Prism.Events;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Employes.Services;

namespace People.Tests;

/// <summary>
/// PIN hors horaires, verrouillage de session.
/// </summary>
public class EmployesTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public EmployesTests(PgDatabase db) => _db = db;

    /// <summary>
    /// Saves the employee first so its generated Id can be copied onto each day row before the
    /// second save. With no days given, the employee has no schedule rows at all.
    /// </summary>
    private async Task<EmployeSet> EmployeAsync(bool bloquerHorsHoraires, params JourTravailSet[] semaine)
    {
        await using var ctx = _db.Contexte();
        var employe = new EmployeSet { Nom = "HADDAD", Prenom = "Amine", Actif = true, BloquerPinHorsHoraires = bloquerHorsHoraires };
        ctx.Add(employe);
        await ctx.SaveChangesAsync();
        foreach (var j in semaine) { j.EmployeSetId = employe.Id; ctx.Add(j); }
        await ctx.SaveChangesAsync();
        return employe;
    }

    [Fact]
    public async Task Out_of_hours_employee_is_refused_and_the_session_locks()
    {
        var lundi = new DateTime(2026, 12, 14); // un lundi
        var employe = await EmployeAsync(true, new JourTravailSet { Jour = DayOfWeek.Monday, Shift1Debut = new(8, 0, 0), Shift1Fin = new(12, 0, 0) });
        var sansHoraires = await EmployeAsync(false);
        var service = new EmploiDuTempsService(_db.Fabrique);

        // With a single 08:00–12:00 shift, 10:00 is inside and 13:00 is outside. An employee saved
        // with no day rows and without the blocking flag is still accepted at 23:00.
        Assert.True(await service.EstDansSesHorairesAsync(employe.Id, lundi.AddHours(10)));
        Assert.False(await service.EstDansSesHorairesAsync(employe.Id, lundi.AddHours(13)));
        Assert.True(await service.EstDansSesHorairesAsync(sansHoraires.Id, lundi.AddHours(23)));

        // A Monday night shift covers Tuesday's early morning, not Monday's.
        var nuit = new[] { new JourTravailSet { Jour = DayOfWeek.Monday, Shift1Debut = new(22, 0, 0), Shift1Fin = new(6, 0, 0) } };
        Assert.False(EmploiDuTempsEvaluateur.EstDansSesHoraires(nuit, lundi.AddHours(3)));
        Assert.True(EmploiDuTempsEvaluateur.EstDansSesHoraires(nuit, lundi.AddDays(1).AddHours(3)));

        // With a delay of 0 minutes and no activity signalled, the result at 11:00 is false, so in
        // this test only the working hours decide locking.
        ParametresCache.Set(new ParametreSet { VerrouillageInactiviteMinutes = 0 });
        var surveillance = new VerrouillageSessionSurveillance(new EventAggregator(), service);
        // ActualiserAsync loads the employee's hours into the monitor first; DoitVerrouiller then
        // answers synchronously from that loaded state.
        await surveillance.ActualiserAsync(employe);
        Assert.False(surveillance.DoitVerrouiller(lundi.AddHours(11)));
        Assert.True(surveillance.DoitVerrouiller(lundi.AddHours(13)));
    }

    [Fact]
    public async Task Inactivity_locks_after_the_configured_delay_and_an_admin_session_has_no_hours()
    {
        ParametresCache.Set(new ParametreSet { VerrouillageInactiviteMinutes = 5 });
        var surveillance = new VerrouillageSessionSurveillance(new EventAggregator(), new EmploiDuTempsService(_db.Fabrique));
        // A null employee models a session with no employee behind it: Etat.SessionEmploye is
        // false and no working hours apply.
        await surveillance.ActualiserAsync(null);
        var maintenant = DateTime.Now;
        surveillance.SignalerActivite(maintenant);

        Assert.False(surveillance.Etat.SessionEmploye);
        // Activity is signalled at t. Then t+4 min is under the 5-minute delay and t+5 min reaches
        // it, so a session idle for exactly the delay locks.
        Assert.False(surveillance.DoitVerrouiller(maintenant.AddMinutes(4)));
        Assert.True(surveillance.DoitVerrouiller(maintenant.AddMinutes(5)));
    }
}
