/*
 * Checks that deploying the statistics schema runs the embedded script that fills the date
 * dimension. It uses the shared database of the "base" collection.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Services;
using Microsoft.EntityFrameworkCore;

namespace Data.Tests;

[Collection("base")]
public class DimDateTests
{
    /// <summary>
    /// The BaseDeTest fixture is requested only so that the collection's database exists before the
    /// test runs.
    /// </summary>
    public DimDateTests(BaseDeTest _) { }

    [Fact]
    public async Task Le_deploiement_des_statistiques_remplit_la_dimension_date_avec_le_script_embarque()
    {
        var deployer = new StatistiquesSchemaDeployer(() => new AppDbContext());
        await deployer.EnsureDeployedAsync(CancellationToken.None);

        using var db = new AppDbContext();
        // The key is the date written as yyyyMMdd: 5 July 2024, a Friday, numbered 5 and flagged
        // both as weekend and as a holiday with its label.
        var jour = db.DimDates.AsNoTracking().Single(d => d.DateKey == 20240705);
        Assert.Equal((5, true, true, "Fête de l'Indépendance"), (jour.JourSemaine, jour.EstWeekend, jour.EstFerie, jour.JourFeerie));
        Assert.Equal(9497, db.DimDates.Count());
    }
}
