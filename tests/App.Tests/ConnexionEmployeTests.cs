using Microsoft.EntityFrameworkCore;
using Npgsql;
using Prism.Events;
using Prism.Ioc;
using Prism.Unity;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Employes;
using DalvoNo.Setup;

namespace App.Tests;

/// <summary>
/// An employee who logs in with his PIN gets his role's rights. The connection variables are
/// process-wide, so this runs with the start's tests.
/// </summary>
[Collection("demarrage")]
public class ConnexionEmployeTests
{
    private static readonly string Serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
        ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";

    [Fact]
    public async Task Un_employe_connecte_par_son_PIN_a_les_droits_de_son_role()
    {
        var nom = "app_connexion_" + Guid.NewGuid().ToString("N")[..10];
        string Sur(string b) => new NpgsqlConnectionStringBuilder(Serveur) { Database = b, Pooling = false }.ConnectionString;
        var media = Environment.GetEnvironmentVariable("DALVONO_PG_MEDIA_CONN");
        Executer($"CREATE DATABASE \"{nom}\"");
        Executer($"CREATE DATABASE \"{nom}_media\"");
        try
        {
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", Sur(nom));
            Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", Sur(nom + "_media"));
            // As App.OnStartup: the base migrated and seeded (default roles with their rights).
            await Demarrage.PreparerBaseAsync(() => new AppDbContext());
            Func<AppDbContext> fabrique = () => new AppDbContext();
            var vendeur = (await new Repository<RoleSet>(fabrique).GetAllAsync(r => r.Code == "vendeur")).Single();
            // As the employee form stores him: name, active, his PIN and his role.
            var employe = await new Repository<EmployeSet>(fabrique).AddAsync(new EmployeSet
            {
                Nom = "HADDAD", Prenom = "Amine", Actif = true, CodePIN = "4826", RoleId = vendeur.Id,
            });

            // As App.RegisterTypes (EmployesModule adds the role provider) and PrismApplication (the event aggregator).
            var conteneur = new UnityContainerExtension();
            InscriptionsDemarrage.Enregistrer(conteneur, new ApplicationSettings { IsMultiUserMode = true });
            conteneur.RegisterSingleton<ISecurityRoleProvider, DalvoNo.Modules.Employes.Services.EmployeRoleProvider>();
            var ea = new EventAggregator();
            var securite = (ISecurityService)conteneur.Resolve(typeof(ISecurityService));
            EmployeSet? connecte = null;
            // As App.OnInitialized subscribes.
            EmployeChangedPubSubEvent.AbonnerSession(ea, securite, e => connecte = e);
            var change = new TaskCompletionSource();
            securite.SecurityChanged += (_, _) => change.TrySetResult();

            // As PinViewModel, for the PIN entered: the active employee with that PIN, published.
            await using (var db = fabrique())
            {
                var trouve = await db.Set<EmployeSet>().Where(e => e.CodePIN == "4826" && e.Actif).Include(e => e.Role).FirstOrDefaultAsync();
                ea.GetEvent<EmployeChangedPubSubEvent>().Publish(new EmployeChangedArgs(trouve, true));
            }
            await Task.WhenAny(change.Task, Task.Delay(TimeSpan.FromSeconds(15)));

            Assert.Equal(employe.Id, connecte?.Id);
            Assert.Equal((employe.Id, "Amine HADDAD", false), (securite.CurrentUserId, securite.CurrentUser, securite.IsAdminSession));
            Assert.True(securite.CanExecute("JournalVentes", "OuvrirTiroir"));
            Assert.False(securite.CanExecute("Employes", "Read"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALVONO_PG_CONN", Serveur);
            Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", media);
            NpgsqlConnection.ClearAllPools();
            Executer($"DROP DATABASE IF EXISTS \"{nom}\" WITH (FORCE)");
            Executer($"DROP DATABASE IF EXISTS \"{nom}_media\" WITH (FORCE)");
        }
    }

    private static void Executer(string sql)
    {
        using var c = new NpgsqlConnection(Serveur);
        c.Open();
        using var cmd = new NpgsqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }
}
