/*
 * Registers the statistics screens and one shared progress reporter in the Prism container, then,
 * unless an environment switch turns it off, queues a deferred job that builds a separate Generic
 * Host for the aggregation worker. That job takes the reporter, the database context factory and a
 * fresh options object from Prism and hands them to the inner host as singletons, so progress and
 * errors raised by the worker reach the same reporter the interface listens to. Prism calls
 * RegisterTypes before OnInitialized, so the reporter is registered before it is resolved.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Statistiques.AnalyseAchats;
using DalvoNo.Modules.Statistiques.Dashboard;
using DalvoNo.Modules.Statistiques.Benefice;
using DalvoNo.Modules.Statistiques.Employes;
using DalvoNo.Modules.Statistiques.MargesEntrees;
using DalvoNo.Modules.Statistiques.MargesEntrees.Details;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Analyse;
using DalvoNo.Modules.Statistiques.BoitesVendues;
using DalvoNo.Modules.Statistiques.Comptabilite;
using DalvoNo.Modules.Statistiques.ComparaisonMois;
using DalvoNo.Modules.Statistiques.DettesFournisseurs;
using DalvoNo.Modules.Statistiques.Details;
using DalvoNo.Modules.Statistiques.RepartitionAchats;
using DalvoNo.Modules.Statistiques.ChiffreAffaire;
using DalvoNo.Modules.Statistiques.StockFournisseur;
using DalvoNo.Modules.Statistiques.StockNonPaye;
using DalvoNo.Modules.Statistiques.Stock;
using DalvoNo.Modules.Statistiques.ValeurStock;
using DalvoNo.Modules.Statistiques.Tresorerie;
using DalvoNo.Modules.Statistiques.Assortiment;
using DalvoNo.Modules.Statistiques.ClientsFournisseurs;
using DalvoNo.Modules.Statistiques.EmployesProfond;
using DalvoNo.Modules.Statistiques.Controles;
using DalvoNo.Modules.Statistiques.GrandLivre;

namespace DalvoNo.Modules.Statistiques;

public class StatistiquesModule : IModule
{
    /// <summary>
    /// Héberge l'agrégation des statistiques sous un hôte Generic Host dédié
    /// (<c>BackgroundService</c> + <c>AddHostedService</c> + <c>RunAsync</c>).
    /// Démarrage différé post‑démarrage (<see cref="DeferredStartup.Enqueue"/>) : le
    /// <c>BackgroundService</c> amorce seul en arrière‑plan.
    /// Le worker reste désactivable via <c>DALVONO_ANALYTICS_WORKER=off</c>.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // Only "off" and "false" (any case) or exactly "0" disable the worker; an unset variable
        // (null), "OFF " with a trailing space or "no" all keep it on.
        var switchValue = Environment.GetEnvironmentVariable("DALVONO_ANALYTICS_WORKER");
        if (string.Equals(switchValue, "off", StringComparison.OrdinalIgnoreCase)
            || switchValue == "0"
            || string.Equals(switchValue, "false", StringComparison.OrdinalIgnoreCase))
        {
            // Returning here builds no host at all; the screens stay registered and navigable, but
            // nothing recomputes the statistics.
            return;
        }

        // The lambda runs later through DeferredStartup, so every Resolve below happens then and
        // not during module initialisation.
        DeferredStartup.Enqueue("Statistiques host", () =>
        {
            // The inner host gets the same context factory delegate, so the worker creates its
            // contexts the way the rest of the application does.
            var dbFactory = containerProvider.Resolve<Func<AppDbContext>>();
            // Reporter partagé avec l'interface pour la progression/erreur de recalcul (Deuxième Cerveau).
            var reporter = containerProvider.Resolve<IAnalyticsProgressReporter>();
            // Options are built with their default values here and shared as one instance by
            // everything in the inner host.
            var options = new StatistiquesOptions();
            var host = Host.CreateDefaultBuilder()
                .ConfigureServices(services =>
                {
                    // Registering existing instances makes the inner container hand out these
                    // exact objects instead of building its own copies.
                    services.AddSingleton(dbFactory);
                    services.AddSingleton(options);
                    // Without this line the worker would report to another reporter, and a banner
                    // subscribed through Prism would never see its progress or errors.
                    services.AddSingleton(reporter);
                    
                    // Aggregation pipelines
                    services.AddSingleton<StatistiquesSchemaDeployer>();
                    
                    services.AddSingleton<FaitVentesAggregator>();
                    services.AddSingleton<AchatsAggregator>();
                    // The hosted service is started by RunAsync and takes its aggregators and
                    // schema deployer from this inner container only, not from Prism.
                    services.AddHostedService<StatistiquesAggregationService>();
                })
                .Build();
            // Task.Run keeps the host off the calling thread; the task is discarded, so nothing
            // here awaits the host or sees how it ends.
            _ = Task.Run(async () => await host.RunAsync());
        });
    }

    /// <summary>
    /// These registrations hold even when the worker switch is off.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // One reporter for the worker host, the status banner and the on-demand refresh.
        containerRegistry.RegisterSingleton<IAnalyticsProgressReporter, AnalyticsProgressReporter>();
        // The refresher is a singleton too, so every screen that asks for it shares one instance.
        containerRegistry.RegisterSingleton<IAnalyticsOnDemandRefresher, AnalyticsOnDemandRefresher>();
        // Each RegisterForNavigation pairs a view with its view model so regions can navigate to
        // it by name.
        containerRegistry.RegisterForNavigation<AnalyseView, AnalyseViewModel>();
        containerRegistry.RegisterForNavigation<AnalyseAchatsView, AnalyseAchatsViewModel>();
        containerRegistry.RegisterForNavigation<StatistiquesDashboardView, StatistiquesDashboardViewModel>();
        containerRegistry.RegisterForNavigation<ChiffreAffaireView, ChiffreAffaireViewModel>();
        containerRegistry.RegisterForNavigation<BeneficeView, BeneficeViewModel>();
        containerRegistry.RegisterForNavigation<ComparaisonMoisView, ComparaisonMoisViewModel>();
        containerRegistry.RegisterForNavigation<StatsDetailsView, StatsDetailsViewModel>();
        containerRegistry.RegisterForNavigation<BoitesVenduesView, BoitesVenduesViewModel>();
        containerRegistry.RegisterForNavigation<StockFournisseurView, StockFournisseurViewModel>();
        containerRegistry.RegisterForNavigation<MargesEntreesView, MargesEntreesViewModel>();
        containerRegistry.RegisterForNavigation<RepartitionAchatsView, RepartitionAchatsViewModel>();
        containerRegistry.RegisterForNavigation<DettesFournisseursView, DettesFournisseursViewModel>();
        containerRegistry.RegisterForNavigation<StockNonPayeView, StockNonPayeViewModel>();
        containerRegistry.RegisterForNavigation<DetailsMargesView, DetailsMargesViewModel>();
        containerRegistry.RegisterForNavigation<FichePerfEmployeView, FichePerfEmployeViewModel>();
        containerRegistry.RegisterForNavigation<ComptabiliteView, ComptabiliteViewModel>();
        containerRegistry.RegisterForNavigation<StockDashboardView, StockDashboardViewModel>();
        containerRegistry.RegisterForNavigation<ValeurStockView, ValeurStockViewModel>();
        containerRegistry.RegisterForNavigation<TresorerieDashboardView, TresorerieDashboardViewModel>();

        containerRegistry.RegisterForNavigation<AssortimentView, AssortimentViewModel>();
        containerRegistry.RegisterForNavigation<ClientsFournisseursView, ClientsFournisseursViewModel>();
        containerRegistry.RegisterForNavigation<EmployesProfondView, EmployesProfondViewModel>();
        containerRegistry.RegisterForNavigation<ControlesView, ControlesViewModel>();
        containerRegistry.RegisterForNavigation<GrandLivreView, GrandLivreViewModel>();
    }
}
