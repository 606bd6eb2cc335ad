/*
 * Checks the detection service end to end on a temporary folder. A bait file altered before the
 * start raises one alert. The failed delivery of that alert is kept in the incident, and a later
 * pass redeposits it with the same key. After enough quiet time the incident is closed. The
 * constructor points DossierDetection's static test folder inside the temporary root, and Dispose
 * resets it and deletes the root, so other users of that static must not run at the same time.
 */
using DalvoNo.Infrastructure.Detection;

namespace App.Tests;

public sealed class DetectionChiffrementTests : IDisposable
{
    private readonly string _racine = Directory.CreateTempSubdirectory("detection").FullName;

    public DetectionChiffrementTests() => DossierDetection.DossierDeTest = Path.Combine(_racine, "etat");

    public void Dispose()
    {
        DossierDetection.DossierDeTest = null;
        Directory.Delete(_racine, true);
    }

    [Fact]
    public async Task Un_appat_altere_alerte_une_fois_l_alerte_echouee_est_redeposee_puis_l_incident_clos()
    {
        var docs = Directory.CreateDirectory(Path.Combine(_racine, "docs")).FullName;
        var appat = AppatsDetection.CheminsPour(docs).First();
        File.WriteAllText(appat, "chiffré");   // altered before the start: a past attack
        var alertes = new List<string>();
        var maintenant = new DateTime(2026, 3, 5, 14, 0, 0);
        using var service = new DetectionChiffrementService((entete, lignes, cle) =>
        {
            lock (alertes) alertes.Add(cle);
            // The first deposit fails (Telegram unreachable).
            return alertes.Count == 1 ? throw new HttpRequestException("hors ligne") : Task.CompletedTask;
        }, "POSTE-1", () => maintenant);
        var plan = new PlanSurveillance();
        plan.Dossiers.Add(docs);

        service.Demarrer(plan);
        // Polls at most 100 times at 20 ms, about two seconds, because Demarrer reports the alert
        // asynchronously; the loop ends as soon as the first deposit is recorded.
        for (int i = 0; i < 100 && alertes.Count == 0; i++) await Task.Delay(20);
        Assert.Single(alertes);
        Assert.NotNull(service.Incident);
        Assert.Null(service.Incident.AlerteEnvoyeeLe);

        // The clock lambda captures maintenant, so moving it ten minutes forward also moves the
        // service's current time before the pass that retries the deposit.
        maintenant = maintenant.AddMinutes(10);
        var bilan = await service.PasserAsync(maintenant);
        Assert.Contains("redéposée", bilan);
        Assert.Equal(2, alertes.Count);
        Assert.Equal(alertes[0], alertes[1]);
        Assert.Equal(maintenant, DossierDetection.LireIncident().AlerteEnvoyeeLe);

        // One hour later nothing is due and the summary is empty; at 49 hours the incident closes
        // with no third alert, both in memory and on disk.
        Assert.Equal("", await service.PasserAsync(maintenant.AddHours(1)));
        Assert.Contains("clos", await service.PasserAsync(maintenant.AddHours(49)));
        Assert.Null(service.Incident);
        Assert.Null(DossierDetection.LireIncident());
        Assert.Equal(2, alertes.Count);
    }
}
