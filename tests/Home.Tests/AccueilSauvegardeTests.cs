/*
 * Runs home-screen, assistant, backup and restore code against a database built for the
 * collection. The services find that database only through the DALVONO_PG_CONN environment
 * variable. BaseAccueil creates and migrates the database and points the variable at it; on
 * disposal it restores the variable and drops the database along with a _restauration counterpart.
 * Because the variable is process-wide, the tests share one collection and reach the database
 * through parameterless AppDbContext instances. They check the count of rejections to correct, the
 * assistant's answer and refusal, a backup and restore round trip, and a failed restore.
 */
using DalvoNo.Core.Security.Services;
using DalvoNo.Infrastructure.Database;
using DalvoNo.Models;
using DalvoNo.Modules.Acceuil;
using DalvoNo.Modules.Assistant.Data;
using DalvoNo.Modules.Employes.Services;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Home.Tests;

/// <summary>
/// A fresh database built by the program's migrations; DALVONO_PG_CONN points at it while the tests
/// run (AppDbContext and EmbeddedPostgresService read it).
/// </summary>
public sealed class BaseAccueil : IDisposable
{
    /// <summary>
    /// Used both as the collection's name and by the test class, so both refer to the same fixture.
    /// </summary>
    public const string Nom = "Accueil et sauvegarde sur PostgreSQL";
    private readonly string _admin = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
        ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";
    /// <summary>
    /// The prefix dalvono_accueil_ plus 12 hex digits keeps each run's database apart.
    /// </summary>
    public readonly string Base = "dalvono_accueil_" + Guid.NewGuid().ToString("N")[..12];

    public BaseAccueil()
    {
        // Created explicitly over the admin connection before the variable is switched, since
        // AppDbContext then opens this database by name.
        Executer($"CREATE DATABASE \"{Base}\"");
        // Must come before the new AppDbContext below, which reads the variable.
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", new NpgsqlConnectionStringBuilder(_admin) { Database = Base }.ConnectionString);
        using var db = new AppDbContext();
        db.Database.Migrate();
    }

    private void Executer(string sql)
    {
        using var c = new NpgsqlConnection(_admin);
        c.Open();
        using var cmd = new NpgsqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // The variable is restored first, so that nothing opened later points at the dropped
        // database.
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", _admin);
        // Clearing pooled connections lets DROP DATABASE go through, and FORCE ends any other
        // sessions.
        NpgsqlConnection.ClearAllPools();
        Executer($"DROP DATABASE IF EXISTS \"{Base}\" WITH (FORCE)");
        // Also drops a database with the _restauration suffix; IF EXISTS makes this do nothing
        // when there is none.
        Executer($"DROP DATABASE IF EXISTS \"{Base}_restauration\" WITH (FORCE)");
    }
}

/// <summary>
/// xUnit builds one BaseAccueil for every class in this collection and runs those classes one after
/// another, which the shared environment variable requires.
/// </summary>
[CollectionDefinition(BaseAccueil.Nom)]
public sealed class CollectionAccueil : ICollectionFixture<BaseAccueil>;

[Collection(BaseAccueil.Nom)]
public class AccueilSauvegardeTests(BaseAccueil b)
{
    /// <summary>
    /// Adds four Chifa sales in one new session: one rejected, one rejected and fixed, one instance
    /// and one plain.
    /// </summary>
    private static async Task VentesChifaAsync()
    {
        using var db = new AppDbContext();
        var session = new SessionSet { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now };
        SortieVenteChifaSet Vente(bool rejetee, bool corrigee, bool instance) => new()
        {
            SessionSet = session, Date = DateTime.Now, NumeroFacture = "F-" + Random.Shared.Next(100000),
            IsRejected = rejetee, IsRejectionFixed = corrigee, IsInstance = instance, TotalNet = 500m,
        };
        db.AddRange(Vente(true, false, false), Vente(true, true, false), Vente(false, false, true), Vente(false, false, false));
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Accueil_compte_les_rejets_chifa_a_corriger_et_l_assistant_les_instances()
    {
        await VentesChifaAsync();

        // Of the two rejections, only the unfixed one is counted.
        Assert.Equal(1, await new AcceuilRepository(() => new AppDbContext()).CountRejetsAcorrigerAsync());

        // Multi-user mode is off, and under it the request below is answered.
        var securite = new SecurityService<PermissionCatalogSet, RolePermissionSet, EmployeePermission>(
            () => new AppDbContext(), new EmployeRoleProvider(), new ApplicationSettings { IsMultiUserMode = false });
        var reponse = await new AssistantDataService(() => new AppDbContext(), securite)
            .ExecuterAsync("instances.attente", new Dictionary<string, string>());
        Assert.Null(reponse.Refus);
        // Only the one sale flagged IsInstance is reported.
        Assert.StartsWith("1 instance(s) en attente", reponse.Donnees!.Faits[0]);
    }

    [Fact]
    public async Task Assistant_refuse_une_requete_sans_la_permission()
    {
        // Multi-user mode is on, and this test grants no permission.
        var securite = new SecurityService<PermissionCatalogSet, RolePermissionSet, EmployeePermission>(
            () => new AppDbContext(), new EmployeRoleProvider(), new ApplicationSettings { IsMultiUserMode = true });

        var reponse = await new AssistantDataService(() => new AppDbContext(), securite)
            .ExecuterAsync("instances.attente", new Dictionary<string, string>());

        Assert.Null(reponse.Donnees);
        // The refusal names the missing permission, and no data is returned.
        Assert.Contains("Instances:Read", reponse.Refus);
    }

    /// <summary>
    /// Every client gets the same first name, so the query below finds exactly the rows these tests
    /// added.
    /// </summary>
    private static void AjouterClient(string nom)
    {
        using var db = new AppDbContext();
        db.Add(new ClientSet { Nom = nom, Prenom = "Karim", Actif = true });
        db.SaveChanges();
    }

    [Fact]
    public async Task Sauvegarde_puis_restauration_rend_la_base_sauvegardee()
    {
        var dossier = Directory.CreateTempSubdirectory().FullName;
        var service = new EmbeddedPostgresService();
        AjouterClient("AVANT");

        var r = Assert.Single(await new DatabaseBackupService(service).RunBackupAsync(
            new BackupSettings { BackupFolderPath = dossier, BackupMediaDb = false, BackupChifaDb = false }));
        Assert.True(r.Success, r.Message);
        // Added after the backup, so this client must disappear with the restore.
        AjouterClient("APRES");

        // Lists the backups in the folder for the service's database only.
        var fichier = Assert.Single(DatabaseBackupService.ListBackups(dossier, [service.Database]));
        // Confirms that the service picked up the test database from the variable.
        Assert.Equal(b.Base, fichier.Database);
        var restauration = await new DatabaseRestoreService(service).RestoreAsync(fichier.Database, fichier.FilePath);

        Assert.True(restauration.Success, restauration.Message);
        using var db = new AppDbContext();
        // Only the client saved before the backup remains.
        Assert.Equal(["AVANT"], db.Set<ClientSet>().Where(c => c.Prenom == "Karim").Select(c => c.Nom).ToList());
    }

    [Fact]
    public async Task Restaurer_un_fichier_illisible_echoue_et_garde_la_base()
    {
        var faux = Path.GetTempFileName();
        // Plain text content that is not a backup.
        File.WriteAllText(faux, "pas une sauvegarde");
        var service = new EmbeddedPostgresService();

        var r = await new DatabaseRestoreService(service).RestoreAsync(service.Database, faux);

        Assert.False(r.Success);
        using var db = new AppDbContext();
        // After the failed restore, the database can still be reached.
        Assert.True(db.Database.CanConnect());
    }
}
