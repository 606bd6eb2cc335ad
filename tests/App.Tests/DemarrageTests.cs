/*
 * Runs the start-up steps that need no window. It resolves the main and media connection strings
 * from the setup file and the environment, migrates and seeds a fresh PostgreSQL database twice,
 * and builds a Unity container with InscriptionsDemarrage.Enregistrer to check that key services
 * resolve. The tests change the DALVONO_PG_CONN and DALVONO_PG_MEDIA_CONN variables, the setup
 * file and a static delegate, and restore them in finally. The database test needs a reachable
 * server.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Prism.Unity;
using DalvoNo.Core.Base;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Core.Exceptions;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Fabricants;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Modules.Sync;
using DalvoNo.Setup;

namespace App.Tests;

/// <summary>The start's steps that touch no window, through the code App.OnStartup/RegisterTypes calls.
/// The connection variables are process-wide, so these run alone.</summary>
[CollectionDefinition("demarrage", DisableParallelization = true)]
public sealed class CollectionDemarrage { }

/// <summary>
/// Placing the tests in the demarrage collection, whose definition disables parallelization, keeps
/// them from running at the same time as other tests.
/// </summary>
[Collection("demarrage")]
public class DemarrageTests
{
    /// <summary>
    /// Read once when the class is first used, before any test changes the variable; the finally
    /// blocks restore DALVONO_PG_CONN from this value.
    /// </summary>
    private static readonly string Serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
        ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";

    [Fact]
    public void Un_poste_client_vise_son_serveur_et_une_connexion_deja_posee_l_emporte()
    {
        // Both current values are kept so that finally can put them back, even when the media
        // value is null.
        var (serveur, media) = (Serveur, Environment.GetEnvironmentVariable("DALVONO_PG_MEDIA_CONN"));
        try
        {
            // A client-mode setup file naming a server host; with both variables cleared,
            // ResoudreConnexion is expected to point both connections at that host, on DalvoNoDB
            // and DalvoNoMediaDB.
            File.WriteAllText(SetupManager.ConfigPath, "{ \"Mode\": \"Client\", \"ServerHost\": \"serveur-officine\" }");
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", null);
            Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", null);
            Demarrage.ResoudreConnexion(new SetupManager());
            var principale = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("DALVONO_PG_CONN"));
            var medias = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("DALVONO_PG_MEDIA_CONN"));
            Assert.Equal(("serveur-officine", "DalvoNoDB"), (principale.Host, principale.Database));
            Assert.Equal(("serveur-officine", "DalvoNoMediaDB"), (medias.Host, medias.Database));

            // Second case: a main connection that is already set must be kept unchanged, while the
            // missing media connection is still filled in with DalvoNoMediaDB.
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", serveur);
            Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", null);
            Demarrage.ResoudreConnexion(new SetupManager());
            Assert.Equal(serveur, Environment.GetEnvironmentVariable("DALVONO_PG_CONN"));
            Assert.Equal("DalvoNoMediaDB", new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("DALVONO_PG_MEDIA_CONN")).Database);
        }
        finally
        {
            // The client-mode file is deleted so that it does not outlive the test.
            File.Delete(SetupManager.ConfigPath);
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", serveur);
            Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", media);
        }
    }

    [Fact]
    public async Task Une_base_vide_est_migree_et_amorcee_une_seule_fois()
    {
        // Ten hex digits of a new GUID make the name unique for each run; the media database takes
        // the same name with _media added.
        var nom = "app_demarrage_" + Guid.NewGuid().ToString("N")[..10];
        // Builds a connection string for database b on the same server; with Pooling off, no
        // pooled connection stays open on the database once it is closed.
        string Sur(string b) => new NpgsqlConnectionStringBuilder(Serveur) { Database = b, Pooling = false }.ConnectionString;
        var media = Environment.GetEnvironmentVariable("DALVONO_PG_MEDIA_CONN");
        // The two empty databases are created through the main server connection, with their names
        // quoted so they are kept exactly.
        Executer($"CREATE DATABASE \"{nom}\"");
        Executer($"CREATE DATABASE \"{nom}_media\"");
        try
        {
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", Sur(nom));
            Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", Sur(nom + "_media"));
            await Demarrage.PreparerBaseAsync(() => new AppDbContext());
            // The second call checks that preparing the database can be repeated: it must find no
            // pending migration and add no second seed, as the single depot and the two roles
            // below show.
            await Demarrage.PreparerBaseAsync(() => new AppDbContext());

            using var db = new AppDbContext();
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            // Exactly one depot is expected, the default one, marked as principal.
            var depot = Assert.Single(await db.Set<DepotSet>().ToListAsync());
            Assert.Equal((DepotInitialSeeder.DepotParDefaut, true), (depot.Designation, depot.IsPrincipale));
            // Catalogue des droits : rôles par défaut une fois chacun, l'administrateur a tous les droits.
            var roles = await db.Set<RoleSet>().OrderBy(r => r.Code).ToListAsync();
            // Ordered by Code, roles[0] is admin; it must have as many granted role-permission
            // rows as there are catalog entries.
            Assert.Equal(["admin", "vendeur"], roles.Select(r => r.Code));
            Assert.Contains(await db.Set<PermissionCatalogSet>().ToListAsync(), p => (p.Resource, p.Action) == ("JournalVentes", "OuvrirTiroir"));
            Assert.Equal(await db.Set<PermissionCatalogSet>().CountAsync(),
                await db.Set<RolePermissionSet>().CountAsync(rp => rp.RoleId == roles[0].Id && rp.Granted));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", Serveur);
            Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", media);
            // Pooled connections opened by Executer are cleared before the drop, and WITH (FORCE)
            // ends any session still connected to either database.
            NpgsqlConnection.ClearAllPools();
            Executer($"DROP DATABASE IF EXISTS \"{nom}\" WITH (FORCE)");
            Executer($"DROP DATABASE IF EXISTS \"{nom}_media\" WITH (FORCE)");
        }
    }

    [Fact]
    public void Les_services_inscrits_au_demarrage_se_resolvent()
    {
        // A bare container holding only InscriptionsDemarrage's registrations. Resolving
        // ISyncCoordinator and SyncCoordinator must give the same object, so one instance is
        // shared under both.
        var conteneur = new UnityContainerExtension();
        var reglages = new ApplicationSettings();
        InscriptionsDemarrage.Enregistrer(conteneur, reglages);

        Assert.Same(reglages, conteneur.Resolve(typeof(IApplicationSettings)));
        Assert.IsType<ForeignKeyCacheService>(conteneur.Resolve(typeof(IForeignKeyCacheService)));
        Assert.Same(conteneur.Resolve(typeof(SyncCoordinator)), conteneur.Resolve(typeof(ISyncCoordinator)));
        // The generic criterion factory for Fabricant is expected to resolve to the
        // Fabricants-specific subclass.
        Assert.IsType<FabricantsFixedCriterionDefinitionFactory>(
            conteneur.Resolve(typeof(FixedCriterionDefinitionsFactory<DalvoNo.Models.SyncMirror.Fabricant>)));
    }

    [Fact]
    public void Le_journal_des_entrees_fournisseurs_se_resout_et_offre_l_import_de_facture()
    {
        var conteneur = new UnityContainerExtension();
        InscriptionsDemarrage.Enregistrer(conteneur, new ApplicationSettings());
        // As PrismApplication (its IDialogService is WPF: a silent one stands in) and App.RegisterTypes do.
        conteneur.RegisterInstance<IDialogService>(new SansDialogue());
        conteneur.RegisterSingleton<IErrorHandler, ErrorHandler>();
        // Resolving the view model builds its whole dependency graph, so an interface left
        // unregistered would make this call throw.
        var journal = (EntreeFournisseurJournalViewModel)conteneur.Resolve(typeof(EntreeFournisseurJournalViewModel));
        Assert.Contains(journal.SecondaryCommands.OfType<AppCommand>(), c => c.Caption == "Importer une facture");
    }

    /// <summary>
    /// Every call is ignored and no callback is ever invoked.
    /// </summary>
    private sealed class SansDialogue : IDialogService
    {
        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) { }
        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName) { }
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) { }
        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName) { }
    }

    [Fact]
    public void La_securite_resolue_refuse_un_ecran_hors_formule_meme_sans_multi_utilisateur()
    {
        var conteneur = new UnityContainerExtension();
        InscriptionsDemarrage.Enregistrer(conteneur, new ApplicationSettings());
        // As EmployesModule.RegisterTypes does (it also names views, which need WPF).
        conteneur.RegisterSingleton<ISecurityRoleProvider, DalvoNo.Modules.Employes.Services.EmployeRoleProvider>();
        // LireValeur is a static delegate: it is replaced so that the employes key reads "non" and
        // every other key reads null, and it is restored in finally.
        var lire = FormuleOfficine.LireValeur;
        FormuleOfficine.LireValeur = cle => cle == "employes" ? "non" : null;
        try
        {
            var securite = (ISecurityService)conteneur.Resolve(typeof(ISecurityService));
            // With that setting, reading Employes and the Conges:Create permission are expected to
            // be refused, while Clients stays readable.
            Assert.False(securite.CanExecute("Employes", "Read"));
            Assert.False(securite.CanExecute("Conges:Create"));
            Assert.True(securite.CanExecute("Clients", "Read"));
        }
        finally { FormuleOfficine.LireValeur = lire; }
    }

    /// <summary>
    /// Runs one statement on its own connection to the main server, with no explicit transaction.
    /// </summary>
    private static void Executer(string sql)
    {
        using var c = new NpgsqlConnection(Serveur);
        c.Open();
        using var cmd = new NpgsqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }
}
