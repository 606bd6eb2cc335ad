using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sync.Library.Extensions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Input;
using DalvoNo.Modules.Core.Behaviors;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Sync;
using DalvoNo.Setup;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Unity;
using DalvoNo.Core.Licensing;
using DalvoNo.Messaging.Prism;
using DalvoNo.Infrastructure;
using DalvoNo.Infrastructure.Assistance;
using DalvoNo.Infrastructure.Licensing;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Core.Exceptions;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Employes;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Support;

namespace DalvoNo;

/// <summary>
/// Démarrage du programme : instance unique, capture des erreurs non traitées, licence, puis
/// conteneur, modules et fenêtre principale (PrismApplication), enfin les travaux différés.
/// </summary>
public partial class App : PrismApplication
{
    /// <summary>Employé connecté (PIN), ou null en session titulaire.</summary>
    public static EmployeSet? CurrentUser { get; private set; }

    /// <summary>Poste de travail de ce PC.</summary>
    public static PosteSet? CurrentStation => PosteContext.Poste;

    /// <summary>Adresse pack d'une icône de Ressources/Icons.</summary>
    public static string IconeUri(string nomFichier) => "pack://application:,,,/Ressources/Icons/" + nomFichier;

    /// <summary>Version affichée (barre d'état, rapports) : la version du produit sans le suffixe de build.</summary>
    public static string GetDisplayVersion()
    {
        var assembly = typeof(App).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString() ?? "0";
        var plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }

    /// <summary>
    /// Relance le programme en administrateur (invite UAC) avec <c>--provision</c>, qui installe le
    /// worker de sauvegarde et les services protégés puis se ferme. Faux si l'utilisateur refuse.
    /// </summary>
    public static bool TryElevatedProvision() => RelancerEleve(ArgumentProvision);

    internal const string ArgumentProvision = "--provision";

    /// <summary>
    /// Relance le programme en administrateur avec <c>--assistance</c>, qui approuve l'installation de
    /// l'assistance à distance sur ce poste puis se ferme. Faux si l'utilisateur refuse.
    /// </summary>
    public static bool TryElevatedAssistance() => RelancerEleve(ArgumentAssistance);

    internal const string ArgumentAssistance = "--assistance";

    private static bool RelancerEleve(string arguments)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        try
        {
            using var processus = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = true, Verb = "runas" });
            processus?.WaitForExit();
            return processus is { ExitCode: 0 };
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Invite d'élévation refusée.
            return false;
        }
    }

    private ApplicationSettings _reglages = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        StartupTrace.Mark("OnStartup");
        DispatcherUnhandledException += (_, a) => { CrashReporter.Report(a.Exception, "UI"); a.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, a) => { if (a.ExceptionObject is Exception ex) CrashReporter.Report(ex, "AppDomain"); };
        TaskScheduler.UnobservedTaskException += (_, a) => { CrashReporter.Report(a.Exception, "Task"); a.SetObserved(); };

        if (e.Args.Contains(ArgumentProvision))
        {
            Provisionner();
            return;
        }

        if (e.Args.Contains(ArgumentAssistance))
        {
            Shutdown(AssistanceDistance.Approuver() ? 0 : 1);
            return;
        }

        if (!InstanceUnique.Acquerir())
        {
            InstanceUnique.SignalerInstanceExistante();
            Shutdown();
            return;
        }

        // Connexion (config.json du poste), puis base à jour et amorcée avant toute fenêtre.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Demarrage.ResoudreConnexion(new SetupManager());
        Task.Run(() => Demarrage.PreparerBaseAsync(() => new AppDbContext())).GetAwaiter().GetResult();
        StartupTrace.Mark("base");

        // Licence : renouvellement éventuel auprès du portail, puis validation (fenêtre
        // d'activation tant qu'elle n'est pas valide ; fermée sans licence, le programme s'arrête).
        Task.Run(LicenceRefreshService.RenouvelerAvantDemarrageAsync).GetAwaiter().GetResult();
        LicenseValidator.ValidateLicense().GetAwaiter().GetResult();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        StartupTrace.Mark("licence");

        // Réglages du poste : thème, accent et zoom appliqués avant la première fenêtre.
        _reglages = SettingsService.Load();
        ThemeManager.Apply(Enum.TryParse<AppTheme>(_reglages.Theme, out var theme) ? theme : AppTheme.Light, _reglages.ThemeAccent);
        UiScale.SetUserZoom(_reglages.UiZoom);
        // Listes de choix : le bouton ⟳ de SpAutoCompleteBox relit la liste inscrite par ForeignKeyLoaderFactory.
        SpAutoCompleteBox.RefreshCommandResolver = LookupRefreshRegistry.Resolve;

        base.OnStartup(e);
    }

    /// <summary>Provisionnement élevé (voir <see cref="TryElevatedProvision"/>) ; défini dans App.Provision.cs.</summary>
    partial void ProvisionnerServices(ref int codeSortie);

    private void Provisionner()
    {
        var codeSortie = 1;
        ProvisionnerServices(ref codeSortie);
        Shutdown(codeSortie);
    }

    protected override void RegisterTypes(IContainerRegistry containerRegistry)
    {
        InscriptionsDemarrage.Enregistrer(containerRegistry, _reglages);
        containerRegistry.RegisterDialogWindow<MessageBoxView>("MessageBoxView");
        containerRegistry.RegisterDialog<SimpleMessageBoxView, SimpleMessageBoxViewModel>("SimpleMessageBoxView");
        containerRegistry.RegisterDialog<SignalerProblemeView, SignalerProblemeViewModel>();
        containerRegistry.RegisterSingleton<IErrorHandler, ErrorHandler>();
        containerRegistry.RegisterSingleton<PrincipalViewModel>();
    }

    /// <summary>Chaque module (IModule) du programme, dans l'ordre de déclaration ; la vue principale en premier.</summary>
    protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
    {
        moduleCatalog.AddModule(typeof(PrincipalModule));
        foreach (var type in typeof(App).Assembly.GetTypes())
            if (typeof(IModule).IsAssignableFrom(type) && type is { IsClass: true, IsAbstract: false } && type != typeof(PrincipalModule))
                moduleCatalog.AddModule(type);
        moduleCatalog.AddModule(typeof(MessagingModule));
    }

    protected override Window CreateShell() => Container.Resolve<ShellWindow>();

    protected override void OnInitialized()
    {
        EmployeChangedPubSubEvent.AbonnerSession(Container.Resolve<IEventAggregator>(), Container.Resolve<ISecurityService>(),
            employe => CurrentUser = employe);
        InstanceUnique.EcouterActivation(this);
        var reglages = _reglages;
        base.OnInitialized();
        StartupTrace.Mark("fenêtre principale");

        // Verrouillage de session (inactivité, horaires) : la saisie dans la fenêtre principale compte
        // comme activité ; verrouillée, le PIN est redemandé.
        var securite = Container.Resolve<ISecurityService>();
        var identite = Container.Resolve<IIdentityVerificationService>();
        var verrouillage = Container.Resolve<IVerrouillageSessionSurveillance>();
        MainWindow.PreviewKeyDown += (_, _) => verrouillage.SignalerActivite(DateTime.Now);
        MainWindow.PreviewMouseDown += (_, _) => verrouillage.SignalerActivite(DateTime.Now);
        new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, (_, _) =>
        {
            if (verrouillage.DoitVerrouiller(DateTime.Now))
                _ = identite.SetAuthorizedUserIdAsync(securite, exitIfNotAuthenticated: true);
        }, Dispatcher);

        // Identification (PIN en mode multi-utilisateur ; l'annuler ferme le programme).
        _ = identite.SetAuthorizedUserIdAsync(securite, exitIfNotAuthenticated: true);

        // Synchronisation du catalogue : hôte générique (bibliothèque Sync) rattaché au coordinateur.
        DeferredStartup.Enqueue("Synchronisation", () =>
        {
            var host = Host.CreateDefaultBuilder()
                .ConfigureServices(services =>
                {
                    services.AddSyncLibrary(o =>
                    {
                        o.ApiUrl = reglages.SyncApiUrl;
                        o.Username = reglages.SyncApiUsername ?? "";
                        o.Password = reglages.SyncApiPassword ?? "";
                    });
                    services.AddScoped<DbContext>(_ => new AppDbContext());
                })
                .Build();
            Container.Resolve<SyncCoordinator>().Attach(host.Services);
            DalvoNo.Modules.Sorties.LignesSorties.DciInteractionsCache.AbonnerRechargementApresSync(
                host.Services.GetRequiredService<Sync.Library.Interfaces.ISyncProgressReporter>());
            host.RunAsync();
            // Fusions de produits décidées sur le serveur : tirées puis appliquées (SyncCoordinator).
            TacheDetachee.Lancer(() => Container.Resolve<SyncCoordinator>().SyncNowAsync(typeof(ProduitMergeSet)), "fusions de produits");
        });

        LicenceRefreshService.Demarrer();
        DeferredStartup.Echec += (nom, ex) => CrashReporter.Report(ex, "Démarrage différé : " + nom);
        _ = DeferredStartup.Demarrer();
    }
}
