/*
 * When the module is initialised, a deferred startup step builds a separate generic host for
 * background aggregation. The host reuses the container's database factory and progress reporter,
 * takes a fresh CentraleOptions, and registers the velocity calculator, the aggregator and the
 * hosted aggregation service. The host is started on a thread-pool task so that the UI thread
 * never waits for it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // The work is queued under a label instead of running inline, so module initialisation
        // returns at once.
        DeferredStartup.Enqueue("Centrale host", () =>
        {
        Func<AppDbContext> dbFactory = containerProvider.Resolve<Func<AppDbContext>>();
        IStatsProgressReporter reporter = containerProvider.Resolve<IStatsProgressReporter>();
        CentraleOptions options = new();

        // Only the resolved instances registered below are shared with the Prism container;
        // everything else in this host is separate from it.
        IHost host = Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                services.AddSingleton(dbFactory);
                services.AddSingleton(options);
                services.AddSingleton(reporter);
                services.AddSingleton<IVelocityCalculator, DefaultVelocityCalculator>();
                services.AddSingleton<CentraleAggregator>();
                services.AddHostedService<CentraleAggregationService>();
            })
            .Build();

        // ⚠️ RunAsync NON attendu sur le thread UI.
        _ = Task.Run(async () => await host.RunAsync());
        });
    }
}
