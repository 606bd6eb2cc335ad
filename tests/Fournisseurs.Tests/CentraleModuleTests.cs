using Microsoft.EntityFrameworkCore;
using Prism.Ioc;
using Prism.Unity;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;
using DalvoNo.Setup;

namespace Fournisseurs.Tests;

/// <summary>The CentraleModule from the program's start: the module's registrations, its deferred host, its first pass.
/// AppDbContext reads DALVONO_PG_CONN, pointed here at this class's database.</summary>
public class CentraleModuleTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Le_module_demarre_l_hote_d_agregation_qui_remplit_les_statistiques_au_premier_passage()
    {
        var fournisseur = await Donnees.FournisseurAsync(db, "CEPRO");
        var (_, lot) = await Donnees.AchatAsync(db, fournisseur.Id, 900m);
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", db.ConnectionString);
        var conteneur = new UnityContainerExtension();
        InscriptionsDemarrage.Enregistrer(conteneur, new ApplicationSettings());
        // As EmployesModule.RegisterTypes does (it also names views, which need WPF).
        conteneur.RegisterSingleton<DalvoNo.Core.Security.Services.ISecurityRoleProvider, DalvoNo.Modules.Employes.Services.EmployeRoleProvider>();
        // As CentraleModule.RegisterTypes does (it also names the order journal view, which needs WPF).
        conteneur.RegisterSingleton<IStatsProgressReporter, StatsProgressReporter>();
        var module = new CentraleModule();

        string? erreur = null;
        DeferredStartup.Echec += (_, e) => erreur = e.ToString();
        ((IStatsProgressReporter)conteneur.Resolve(typeof(IStatsProgressReporter))).ProgressChanged += (_, e) => { if (e.HasError) erreur = e.ErrorMessage; };
        module.OnInitialized(conteneur);
        _ = DeferredStartup.Demarrer();

        ProduitStats? stats = null;
        for (int i = 0; i < 60 && stats is null; i++)
        {
            await Task.Delay(500);
            await using var ctx = db.Contexte();
            stats = await ctx.ProduitStats.SingleOrDefaultAsync(s => s.ProduitId == lot.ProduitId);
        }
        Assert.True(erreur is null, erreur);
        Assert.NotNull(stats);
        Assert.Equal(fournisseur.Id, stats.DernierFournisseurId);
    }
}
