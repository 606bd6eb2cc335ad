/*
 * Entry point of a Windows service worker that pre-aggregates sales and purchase statistics in
 * PostgreSQL. It answers --version and exits at once. Otherwise it takes the connection string
 * from DALVONO_PG_CONN or else from a --conn= argument, and loads the parameters row into
 * ParametresCache. It then builds a host whose singletons are shared by
 * StatistiquesAggregationService, and prints progress events to the console until the host stops.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Statistiques.Services;
using System.Reflection;
using System.Text.RegularExpressions;

/// <summary>
/// Service Windows d'analyses DalvoNo (pré-agrégation des statistiques : fait_ventes, achats).
/// </summary>
class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Any(a => string.Equals(a, "--version", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine(Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0");
            return 0;
        }

        // Connexion PostgreSQL : variable d'environnement, sinon argument --conn=.
        var conn = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
            ?? args.FirstOrDefault(a => a.StartsWith("--conn=", StringComparison.OrdinalIgnoreCase))?["--conn=".Length..];
        // A non-blank --conn value is written back into DALVONO_PG_CONN so that anything reading
        // the environment sees it.
        if (!string.IsNullOrWhiteSpace(conn))
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", conn);

        // Every call creates a fresh context, and the same delegate is registered as a singleton,
        // so each consumer creates and disposes its own context.
        Func<AppDbContext> dbFactory = () => new AppDbContext();

        await LoadParametresAsync(dbFactory);

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = "BrinoVannalytics");
        builder.Services.AddSingleton(dbFactory);
        builder.Services.AddSingleton(new StatistiquesOptions());
        builder.Services.AddSingleton<IAnalyticsProgressReporter, AnalyticsProgressReporter>();
        builder.Services.AddSingleton<StatistiquesSchemaDeployer>();
        builder.Services.AddSingleton<FaitVentesAggregator>();
        builder.Services.AddSingleton<AchatsAggregator>();
        builder.Services.AddHostedService<StatistiquesAggregationService>();

        var host = builder.Build();

        // Journalisation console de la progression.
        host.Services.GetRequiredService<IAnalyticsProgressReporter>().ProgressChanged += (_, e) =>
        {
            // Errors are always printed, but progress only when Processed > 0, so idle cycles stay
            // silent.
            if (e.HasError)
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] ERREUR: {e.ErrorMessage}");
            else if (e.Processed > 0)
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {e.Phase}: {e.Processed} sortie(s) recalculée(s), {e.Pending} en attente");
        };

        // For example, "Host=x;Password=abc;Port=5433" becomes "Host=x;Password=***;Port=5433",
        // and $1 keeps the key's original casing.
        var connAffichee = string.IsNullOrWhiteSpace(conn)
            ? conn
            : Regex.Replace(conn, @"(?i)\b(password|pwd)\s*=[^;]*", "$1=***");
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] DalvoNo Analytics worker démarré — base: {(string.IsNullOrWhiteSpace(conn) ? "PostgreSQL embarqué :5433/DalvoNoDB" : connAffichee)}");

        await host.RunAsync();
        return 0;
    }

    static async Task LoadParametresAsync(Func<AppDbContext> dbFactory)
    {
        try
        {
            using var db = dbFactory();
            // This yields null when the table is empty, and that null is passed to the cache
            // unchanged.
            var p = await db.Parametres.AsNoTracking().FirstOrDefaultAsync();
            ParametresCache.Set(p);
        }
        catch (Exception ex)
        {
            // Non bloquant : l'agrégateur utilise les valeurs par défaut si la base est injoignable à ce moment.
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Paramètres non chargés (valeurs par défaut utilisées) : {ex.Message}");
        }
    }
}
