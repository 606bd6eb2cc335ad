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
        await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_nom}\" WITH (FORCE)", c);
        await cmd.ExecuteNonQueryAsync();
    }
}
