/*
 * Starts the agent process and chooses one of four paths from its arguments. The version flags
 * print and exit, and the restart flag runs a single service restart. The enrolment flag builds
 * the host only to run the interactive enrolment. With none of these, the process runs as a
 * long-lived host. Before the host is built, the server connection string is resolved and written
 * back into the process environment, and a media connection string is derived from it. Every path
 * after that shares one dependency container: options, database context factory, command handlers,
 * named HTTP clients. The normal path adds the Windows service lifetime and the hosted workers,
 * then blocks until shutdown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Extensions.Options;
using DalvoNo.Core.Security.Services;
using DalvoNo.Infrastructure.Protection;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Licensing.Services;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Officine.Agent.Workers;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace DalvoNo.Officine.Agent;

/// <summary>
/// Hôte Windows Service de l'agent officine. Démarre le serveur local, le client
/// relais vers le portail et les surveillances du poste. Le point d'entrée
/// applicatif gère aussi l'enrôlement initial via le drapeau « --enroler ».
/// </summary>
internal class Program
{
    /// <summary>
    /// The returned integer is the process exit code. The version path, a completed enrolment and a
    /// normal shutdown give 0, a failed enrolment gives 1, and the restart path returns whatever
    /// the restart call returns.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Both flags are matched case-insensitively and lead to the same output. They return
        // before any environment variable is read or written and before a host is built.
        if (args.Contains("--version", StringComparer.OrdinalIgnoreCase)
            || args.Contains("--selftest", StringComparer.OrdinalIgnoreCase))
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            Console.WriteLine("DalvoNo.Officine.Agent " + v);
            return 0; // ne touche ni à la config ni au réseau
        }

        // Action utilitaire (--relancer-service=NOM) : relance d'un service protégé,
        // traitée avant toute résolution de connexion.
        var argRelancer = args.FirstOrDefault(a => a.StartsWith("--relancer-service=", StringComparison.OrdinalIgnoreCase));
        // This is handled before the connection string is resolved, so restarting a protected
        // service needs neither DALVONO_PG_CONN nor --conn. Its return value becomes the process
        // exit code unchanged.
        if (argRelancer != null)
            return ServicesProteges.RelancerService(argRelancer["--relancer-service=".Length..]);

        // Chaîne de connexion serveur : la variable d'environnement DALVONO_PG_CONN
        // déjà définie, sinon « --conn=CHAINE ».
        var conn = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
                   ?? args.FirstOrDefault(a => a.StartsWith("--conn=", StringComparison.OrdinalIgnoreCase))?["--conn=".Length..];
        // The value is written back into the process environment, so code in this process that
        // reads DALVONO_PG_CONN also sees a string given only through --conn. An existing
        // DALVONO_PG_CONN takes precedence over --conn, and a blank result leaves the environment
        // as it was.
        if (!string.IsNullOrWhiteSpace(conn))
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", conn);
        // The media connection is derived only when a main string exists and no media string has
        // already been set. An explicit DALVONO_PG_MEDIA_CONN is never overwritten.
        if (!string.IsNullOrWhiteSpace(conn) && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DALVONO_PG_MEDIA_CONN")))
        {
            // This keeps host, port and credentials and replaces only the database name. For
            // example, "Host=h;Database=X;Username=u" becomes
            // "Host=h;Database=DalvoNoMediaDB;Username=u". The builder throws ArgumentException
            // on keys it does not accept. In that case the variable stays unset and resolution
            // falls back to the default or override path.
            try { Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", new Npgsql.NpgsqlConnectionStringBuilder(conn) { Database = "DalvoNoMediaDB" }.ConnectionString); }
            catch (ArgumentException) { /* chaîne atypique : on laisse la résolution défaut/override */ }
        }

        // Stampage des employés : service de sécurité dédié à l'agent.
        Func<AppDbContext> dbFactory = () => new AppDbContext();
        // The security service gets its own factory, whose contexts carry no interceptor. The
        // interceptor-bearing factory below captures this same instance, so every stamped context
        // uses the one security service created here.
        var securiteAgent = new AgentSecurityService { DbFactory = dbFactory };

        // Fabrique de contextes partagée : l'intercepteur de stampage est attaché
        // directement à la construction.
        Func<AppDbContext> fabriqueContextes = () => new AppDbContext([new EmployeStampInterceptor(securiteAgent)]);

        // Ajoute à la configuration de l'hôte le fichier optionnel agent.json.
        var builder = Host.CreateApplicationBuilder(args);
        // Because agent.json is optional, a missing file is not an error. It is added after the
        // sources that CreateApplicationBuilder sets up, so any key it defines overrides the same
        // key from those earlier sources, including environment variables and command-line
        // arguments.
        builder.Configuration.AddJsonFile("agent.json", optional: true);

        // Journal fichier en plus de la console ; le journal des événements
        // Windows est désactivé.
        builder.Logging.AddProvider(new FichierLoggerProvider(LogLevel.Information));
        // The predicate returns false for every category and level, so nothing is written through
        // the Windows event log provider. Console output and the file logger are not affected.
        builder.Logging.AddFilter<EventLogLoggerProvider>(_ => false);

        // Binds the "Agent" configuration section, which may come from agent.json, onto
        // AgentOptions.
        builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));
        // PostConfigure runs after all Configure bindings, the first time the options are
        // resolved. Its values therefore take precedence over the bound section only for the
        // fields it explicitly fills in.
        builder.Services.PostConfigure<AgentOptions>(o =>
        {
            // The hardware lookup and hash run only when no machine id was configured, and they
            // run lazily at first resolution rather than at startup.
            if (string.IsNullOrWhiteSpace(o.MachineId))
                o.MachineId = HardwareIdHelper.GetHashedString(new WmiHardwareIdProvider().GetHardwareId());
            // The ??= operator replaces only a null value, so an empty ConnectionString in
            // configuration stays empty. When neither the environment nor --conn supplied a
            // string, conn is null and nothing changes.
            o.ConnectionString ??= conn;
        });

        // Anything that asks the container for a Func<AppDbContext> receives the factory with the
        // stamp interceptor. The plain dbFactory is reachable only through securiteAgent.
        builder.Services.AddSingleton<System.Func<AppDbContext>>(fabriqueContextes);
        builder.Services.AddSingleton<AgentKeyStore>();
        builder.Services.AddSingleton<AgentConfigStore>();
        // Each of the following IAgentHandler lines adds another registration under the same
        // service type. Resolving IEnumerable<IAgentHandler> yields all of them in registration
        // order, while resolving a single IAgentHandler yields only the last one registered.
        builder.Services.AddSingleton<MethodRouter>();
        // Client REST d'authentification auprès du portail (enrôlement).
        builder.Services.AddHttpClient<PortalAuthClient>(c => c.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddSingleton<Idempotence>();
        // The factory lambda runs on first resolution and builds the notifier with a null
        // argument. That one instance is then reused for the process lifetime.
        builder.Services.AddSingleton(_ => new NotificationsOfficineService(new PharmacistNotifier(null)));
        // Handlers des commandes relayées.
        builder.Services.AddSingleton<IAgentHandler, PingHandler>();
        builder.Services.AddSingleton<IAgentHandler, BoutiqueVitrinePublierHandler>();
        builder.Services.AddSingleton<IAgentHandler, StockParCodeBarreHandler>();
        builder.Services.AddSingleton<IAgentHandler, DashboardHandler>();
        builder.Services.AddSingleton<IAgentHandler, AlertesHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsVentesHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsBeneficeHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsAchatsHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsDettesHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsStockHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsComptabiliteHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsGrandLivreHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsControlesHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsAssortimentHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsEmployesHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsTresorerieHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsClientsFournisseursHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsClientsChroniquesHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsAnalyseHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsComparaisonMoisHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsCaDetailleHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsBoitesVenduesHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsTableauBordHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsPerfEmployeHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsStockPeremptionHandler>();
        builder.Services.AddSingleton<IAgentHandler, StatsValeurStockHandler>();
        builder.Services.AddSingleton<IAgentHandler, SecurityHandler>();
        builder.Services.AddSingleton<IAgentHandler, PinRequisHandler>();
        builder.Services.AddSingleton<IAgentHandler, InventairesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, InventaireComptageHandler>();
        builder.Services.AddSingleton<IAgentHandler, LotAjusterQteHandler>();
        builder.Services.AddSingleton<IAgentHandler, LotFauxStockHandler>();
        builder.Services.AddSingleton<IAgentHandler, LotModifierLigneHandler>();
        builder.Services.AddSingleton<IAgentHandler, EntreeCloturerHandler>();
        builder.Services.AddSingleton<IAgentHandler, BlocagesVenteListHandler>();
        builder.Services.AddSingleton<IAgentHandler, BlocageVenteEnregistrerHandler>();
        builder.Services.AddSingleton<IAgentHandler, BlocageVenteLeverHandler>();
        // Impression des tickets de caisse.
        builder.Services.AddSingleton<TicketImpression>();
        builder.Services.AddSingleton<IAgentHandler, SessionsOuvertesHandler>();
        builder.Services.AddSingleton<IAgentHandler, VenteLibreHandler>();
        builder.Services.AddSingleton<IAgentHandler, VenteTicketHandler>();
        builder.Services.AddSingleton<IAgentHandler, CaisseOperationAjouterHandler>();
        builder.Services.AddSingleton<IAgentHandler, CaisseOperationsAnnulablesHandler>();
        builder.Services.AddSingleton<IAgentHandler, CaisseOperationAnnulerHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeClientCreerHandler>();
        builder.Services.AddSingleton<IAgentHandler, ServicesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, PreparationsEnAttenteHandler>();
        builder.Services.AddSingleton<IAgentHandler, StockRetourParCodeBarreHandler>();
        builder.Services.AddSingleton<IAgentHandler, VenteControleDciHandler>();
        builder.Services.AddSingleton<IAgentHandler, ProduitsProvisionnerLotHandler>();
        builder.Services.AddSingleton<IAgentHandler, ProduitsProvisionnerLotRelayeHandler>();
        builder.Services.AddSingleton<IAgentHandler, InstanceCreerHandler>();
        builder.Services.AddSingleton<IAgentHandler, VentesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, EntreesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, InstancesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, CaisseOuvrirTiroirHandler>();
        builder.Services.AddSingleton<IAgentHandler, InstanceModifierHandler>();
        builder.Services.AddSingleton<IAgentHandler, InstanceNotesVocalesHandler>();
        builder.Services.AddSingleton<IAgentHandler, InstanceNoteVocaleAudioHandler>();
        builder.Services.AddSingleton<IAgentHandler, InstanceNoteVocaleAjouterHandler>();
        builder.Services.AddSingleton<IAgentHandler, InstanceNoteVocaleSupprimerHandler>();
        builder.Services.AddSingleton<IAgentHandler, ProduitManquantCommandeHandler>();
        builder.Services.AddSingleton<IAgentHandler, RejetsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ReclamationsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, VenteDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, EntreeDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, ClientsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ClientNotesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, TachesMiennesHandler>();
        builder.Services.AddSingleton<IAgentHandler, TachesSuiviHandler>();
        builder.Services.AddSingleton<IAgentHandler, TacheDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, TacheGesteHandler>();
        builder.Services.AddSingleton<IAgentHandler, TacheCreerHandler>();
        // Notes client : audio et ajout/suppression texte/vocal.
        builder.Services.AddSingleton<IAgentHandler, ClientNoteVocaleAudioHandler>();
        builder.Services.AddSingleton<IAgentHandler, ClientNoteAjouterHandler>();
        builder.Services.AddSingleton<IAgentHandler, ClientNoteSupprimerHandler>();
        builder.Services.AddSingleton<IAgentHandler, ClientNoteVocaleAjouterHandler>();
        builder.Services.AddSingleton<IAgentHandler, ClientNoteVocaleSupprimerHandler>();
        builder.Services.AddSingleton<IAgentHandler, RechercheSchemaHandler>();
        builder.Services.AddSingleton<IAgentHandler, FournisseursListHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeSuggestionsHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeCreerHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeTransmettreHandler>();
        builder.Services.AddSingleton<IAgentHandler, FournisseurEnteteHandler>();
        builder.Services.AddSingleton<IAgentHandler, ProduitCentraleDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, BesoinsManquantsHandler>();
        builder.Services.AddSingleton<IAgentHandler, BesoinMarquerCommandeHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandesClientsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeClientStatutHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeStatutHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeSupprimerHandler>();
        // Rapprochement commande ↔ entrées + report du bonus.
        builder.Services.AddSingleton<IAgentHandler, CommandeRapprochementHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeEntreesCandidatesHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeEntreeLierHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeEntreeDelierHandler>();
        builder.Services.AddSingleton<IAgentHandler, CommandeReporterBonusHandler>();
        // Lecture assistée par IA : client IA via le portail.
        builder.Services.AddSingleton<PortalIaClient>();
        builder.Services.AddSingleton<IAgentHandler, FactureExtraireHandler>();
        builder.Services.AddSingleton<IAgentHandler, FactureAnalyserHandler>();
        builder.Services.AddSingleton<IAgentHandler, FactureProduitsHandler>();
        builder.Services.AddSingleton<IAgentHandler, FactureCreerEntreeHandler>();
        builder.Services.AddSingleton<IAgentHandler, ProduitProvisionnerHandler>();
        builder.Services.AddSingleton<IAgentHandler, IaQuotaHandler>();
        builder.Services.AddSingleton<IAgentHandler, VignettesCiblesHandler>();
        builder.Services.AddSingleton<IAgentHandler, VignettesAnalyserHandler>();
        builder.Services.AddSingleton<IAgentHandler, VignettesImporterHandler>();
        builder.Services.AddSingleton<IAgentHandler, LotsSortiesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ProduitSurvolHandler>();
        builder.Services.AddSingleton<IAgentHandler, VentesManuellesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, PeremptionListHandler>();
        builder.Services.AddSingleton<IAgentHandler, FacturesVenteListHandler>();
        builder.Services.AddSingleton<IAgentHandler, PreparationsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, OrdonnancierListHandler>();
        builder.Services.AddSingleton<IAgentHandler, AchatsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, RetoursListHandler>();
        builder.Services.AddSingleton<IAgentHandler, RegularisationsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, InventairesJournalHandler>();
        builder.Services.AddSingleton<IAgentHandler, TransfertsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, AchatsClientListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ProduitsAbimesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ProduitsPerimesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, EchangesEnvoyesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, EchangesRecusListHandler>();
        builder.Services.AddSingleton<IAgentHandler, SoldesEchangesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, CreancesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, SoldesFournisseursListHandler>();
        builder.Services.AddSingleton<IAgentHandler, SessionsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, SessionDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, ProduitsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, StockLotsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, CreditsClientsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ClientMouvementsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, EmployesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, EmployeDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, EmployeEnregistrerHandler>();
        builder.Services.AddSingleton<IAgentHandler, EmployeSupprimerHandler>();
        builder.Services.AddSingleton<IAgentHandler, EmployeRoleHandler>();
        builder.Services.AddSingleton<IAgentHandler, EmployeExceptionsHandler>();
        builder.Services.AddSingleton<IAgentHandler, PermissionsCatalogueHandler>();
        builder.Services.AddSingleton<IAgentHandler, RolesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, RoleEnregistrerHandler>();
        builder.Services.AddSingleton<IAgentHandler, RoleSupprimerHandler>();
        builder.Services.AddSingleton<IAgentHandler, NotificationReglesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, NotificationReglesEnregistrerHandler>();
        builder.Services.AddSingleton<IAgentHandler, NotificationCiblesRechercheHandler>();
        builder.Services.AddSingleton<IAgentHandler, CongesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, CongeEnregistrerHandler>();
        builder.Services.AddSingleton<IAgentHandler, CongeSupprimerHandler>();
        builder.Services.AddSingleton<IAgentHandler, FichesPaieListHandler>();
        builder.Services.AddSingleton<IAgentHandler, FichePaieDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, FichePaieEnregistrerHandler>();
        builder.Services.AddSingleton<IAgentHandler, FichePaieSupprimerHandler>();
        builder.Services.AddSingleton<IAgentHandler, EmploiDuTempsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, JourTravailEnregistrerHandler>();
        builder.Services.AddSingleton<IAgentHandler, JourTravailSupprimerHandler>();
        // Échanges en ligne et boutique : synchroniseurs (singletons, aussi
        // hébergés comme services), vitrine et handlers de réveil.
        builder.Services.AddSingleton<EchangeSynchroniseur>();
        builder.Services.AddSingleton<VitrinePusher>();
        builder.Services.AddSingleton<IAgentHandler, EchangesEnLigneReveilHandler>();
        builder.Services.AddSingleton<IAgentHandler, EchangesEnLigneEntrantsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, EchangeEnLigneAccepterHandler>();
        builder.Services.AddSingleton<IAgentHandler, EchangeEnLigneRefuserHandler>();
        builder.Services.AddSingleton<BoutiqueSynchroniseur>();
        builder.Services.AddSingleton<IAgentHandler, BoutiqueReveilHandler>();
        // Chifa : fabrique de contextes et handlers de consultation.
        builder.Services.AddSingleton<ChifaDbFactory>();
        builder.Services.AddSingleton<IAgentHandler, ChifaFacturesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaFactureDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaBordereauxListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaBordereauDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaBordereauSuiviHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaBordereauRejetsHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaBeneficiairesListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaBeneficiaireDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaFacturesCmListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaFactureCmDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaMedicamentsListHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaMedicamentDetailHandler>();
        builder.Services.AddSingleton<IAgentHandler, ChifaStatsHandler>();
        // HTTP sortant vers le portail (snapshot + réponses aux commandes).
        builder.Services.AddHttpClient("portal-snapshots", c => c.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddHttpClient("portal-reponses", c => c.Timeout = TimeSpan.FromSeconds(60));
        builder.Services.AddHttpClient("portal-boutique", c => c.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddHttpClient("portal-ia", c => c.Timeout = TimeSpan.FromSeconds(120));
        builder.Services.AddHttpClient("portal-events", c => c.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddHttpClient("portal-echanges", c => c.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddHttpClient("telegram", c => c.Timeout = TimeSpan.FromSeconds(15));
        builder.Services.AddSingleton<EtatWatchersStore>();
        builder.Services.AddSingleton<EventPublisher>();
        builder.Services.AddSingleton<TelegramNotifier>();
        builder.Services.AddSingleton<TelegramQuotaClient>();

        // The enrolment path builds the container without the Windows service lifetime and without
        // any hosted service. The host is only built, never started, so no background worker runs.
        // The using statement disposes the provider when the method returns, and the result maps
        // to exit code 0 on success and 1 on failure.
        if (args.Contains("--enroler", StringComparer.OrdinalIgnoreCase))
        {
            using var hote = builder.Build();
            return await Enroler(hote.Services) ? 0 : 1;
        }

        // AddWindowsService applies the service lifetime only when the process is actually
        // launched by the service control manager. Started from a console, the host keeps the
        // console lifetime. The name set here is the same one printed in the "sc start" hint after
        // enrolment.
        builder.Services.AddWindowsService(o => o.ServiceName = "BrinoVangent");
        // Pas de journal des événements Windows pour le service.
        _ = builder.Logging.AddFilter<EventLogLoggerProvider>(_ => false);
        // These singletons are registered only on the service path, so the enrolment container
        // cannot resolve them.
        builder.Services.AddSingleton<EtatConnexionHub>();
        builder.Services.AddSingleton<AppareilsLocaux>();
        builder.Services.AddSingleton<CertificatLocal>();
        // Les caches démarrent avant les autres services hébergés (démarrage dans
        // l'ordre d'inscription).
        builder.Services.AddHostedService<CachesOfficineService>();
        // By default the host starts hosted services one after another in registration order, so
        // the local server starts after the caches and before the relay client.
        builder.Services.AddHostedService<ServeurLocal>();
        builder.Services.AddHostedService<RelayClient>();
        builder.Services.AddHostedService<SnapshotPusher>();
        builder.Services.AddHostedService<OfficineWatcher>();
        builder.Services.AddHostedService<TelegramOutboxDrainer>();
        builder.Services.AddHostedService<TelegramDigestFlusher>();
        builder.Services.AddHostedService<PushOutboxDrainer>();
        builder.Services.AddHostedService<RapportPeriodiqueService>();
        builder.Services.AddHostedService<TachesWatcher>();
        // Synchroniseurs, vitrine et outbox boutique ; surveillance du tiroir.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<EchangeSynchroniseur>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<VitrinePusher>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<BoutiqueSynchroniseur>());
        builder.Services.AddHostedService<BoutiqueOutboxDrainer>();
        builder.Services.AddHostedService<PiloteTiroirWatcher>();
        builder.Services.AddHostedService<AssistanceDistanceWatcher>();
        builder.Services.AddHostedService<DetectionChiffrementWatcher>();
        // Protection des services et chien de garde, ajoutés après les watchers.
        builder.Services.AddHostedService<ProtectionServicesWatcher>();
        // Being registered last, the watchdog starts after every other hosted service has returned
        // from its start method.
        builder.Services.AddHostedService<ChienDeGarde>();
        // Build fails here if any registered service cannot be constructed, which happens before
        // any hosted service starts.
        var host = builder.Build();

        // StartAsync returns once every hosted service has started. WaitForShutdownAsync then
        // blocks until the lifetime signals a stop, for example a service stop request or Ctrl+C,
        // and runs the stop sequence before returning.
        await host.StartAsync();
        await host.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>
    /// Returns true only when the portal call reports success. A false result and any exception
    /// both yield false, which the caller turns into exit code 1. Resolving IOptions here triggers
    /// PostConfigure, so the machine id shown is already filled in.
    /// </summary>
    internal static async Task<bool> Enroler(IServiceProvider services)
    {
        var auth = services.GetRequiredService<PortalAuthClient>();
        var o = services.GetRequiredService<IOptions<AgentOptions>>().Value;
        // Only the first 12 characters are shown. A longer id displays those 12 characters
        // followed by the ellipsis, and an id of 12 characters or fewer is printed whole.
        var machineCourt = o.MachineId.Length >= 12 ? o.MachineId[..12] : o.MachineId;
        Console.WriteLine($"Enrôlement de l'agent — poste {o.NomPc} ({machineCourt}…)");
        Console.WriteLine("Portail: " + o.PortalUrl);

        // Identifiants : lignes entières depuis stdin redirigé (login puis mot de passe,
        // jamais en argument de ligne de commande), sinon invite console masquée.
        string email, motDePasse;
        // With redirected input, no prompt is written and exactly two lines are read: first the
        // email, then the password. A missing line becomes an empty string, so a single-line input
        // gives an empty password.
        if (Console.IsInputRedirected)
        {
            email = Console.ReadLine() ?? "";
            motDePasse = Console.ReadLine() ?? "";
        }
        else
        {
            Console.Write("Email du compte pharmacien: ");
            email = Console.ReadLine() ?? "";
            Console.Write("Mot de passe: ");
            // Console.ReadKey needs an interactive console, which is why masked entry is used only
            // when input is not redirected.
            motDePasse = LireMotDePasse();
        }

        try
        {
            // No cancellation token is passed, so the only time limit on this call is the
            // 30-second timeout of the typed HTTP client.
            var ok = await auth.EnrolerAsync(email, motDePasse, CancellationToken.None);
            Console.WriteLine(ok
                ? "Agent enrôlé. Démarrez le service: sc start BrinoVangent"
                : "Échec de l'enrôlement — voir le détail ci-dessus.");
            return ok;
        }
        catch (Exception ex)
        {
            // Only the exception message goes to standard error; the stack trace is not printed.
            // The method then reports failure instead of letting the exception reach Main.
            Console.Error.WriteLine("Échec de l'enrôlement : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads keys with echo suppressed until Enter is pressed. Backspace removes the last collected
    /// character, or does nothing when the buffer is empty, and any other control character is
    /// ignored. For example, typing a, b, Backspace, c, Enter returns "ac".
    /// </summary>
    internal static string LireMotDePasse()
    {
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            var k = Console.ReadKey(true);
            if (k.Key == ConsoleKey.Enter) break;
            if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; }
            else if (!char.IsControl(k.KeyChar)) sb.Append(k.KeyChar);
        }
        // Because the Enter key was intercepted and never echoed, this moves the cursor to a new
        // line before any later output.
        Console.WriteLine();
        return sb.ToString();
    }
}
