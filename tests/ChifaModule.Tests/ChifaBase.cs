using DalvoNo.Modules.CHIFA.Models;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace ChifaModule.Tests;

/// <summary>
/// Base CHIFA_OFFICINE de test (programme hôte, PostgreSQL) : une base au nom unique, créée avec les
/// tables que ChifaOfficineContext mappe, supprimée à la fin.
/// </summary>
public sealed class ChifaBase : IAsyncDisposable
{
    private readonly string _serveur;
    private readonly string _nom = "chifa_test_" + Guid.NewGuid().ToString("N");
    public string Connexion { get; }

    // As the program sets it (AppDbContext) before any base is opened: read by Npgsql once, at its first use.
    static ChifaBase() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    private ChifaBase(string serveur)
    {
        _serveur = serveur;
        Connexion = new NpgsqlConnectionStringBuilder(serveur) { Database = _nom }.ConnectionString;
    }

    public static async Task<ChifaBase> CreerAsync()
    {
        var serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
            ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";
        var b = new ChifaBase(serveur);
        await using var ctx = b.Contexte();
        await ctx.Database.EnsureCreatedAsync();
        return b;
    }

    private string? _officine;

    /// <summary>Base de l'officine (AppDbContext) créée à la demande par les migrations du programme.</summary>
    public Func<DbContext> Officine()
    {
        if (_officine == null)
        {
            _officine = new NpgsqlConnectionStringBuilder(Connexion) { Database = _nom + "_off" }.ConnectionString;
            using var c = new NpgsqlConnection(_serveur);
            c.Open();
            using var cmd = new NpgsqlCommand($"CREATE DATABASE \"{_nom}_off\"", c);
            cmd.ExecuteNonQuery();
            using var db = new DalvoNo.Models.AppDbContext(_officine);
            db.Database.Migrate();
        }
        var cs = _officine;
        return () => new DalvoNo.Models.AppDbContext(cs);
    }

    public ChifaOfficineContext Contexte() =>
        new(new DbContextOptionsBuilder<ChifaOfficineContext>().UseNpgsql(Connexion).Options);

    /// <summary>Colonnes texte obligatoires de la table non renseignées par le test : chaîne vide.</summary>
    public static T Complet<T>(T entite)
    {
        foreach (var p in typeof(T).GetProperties())
            if (p.PropertyType == typeof(string) && p.CanWrite && p.GetValue(entite) == null)
                p.SetValue(entite, "");
        return entite;
    }

    public async ValueTask DisposeAsync()
    {
        NpgsqlConnection.ClearAllPools();
        await using var c = new NpgsqlConnection(_serveur);
        await c.OpenAsync();
        foreach (var n in new[] { _nom, _nom + "_off" })
        {
            await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{n}\" WITH (FORCE)", c);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
