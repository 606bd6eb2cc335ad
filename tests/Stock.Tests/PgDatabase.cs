using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Models;

namespace Stock.Tests;

/// <summary>
/// A throw-away PostgreSQL database per test class on the server named by DALVONO_PG_CONN, built
/// with the program's own migrations.
/// </summary>
public sealed class PgDatabase : IAsyncLifetime
{
    static PgDatabase() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    private static readonly string Serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
        ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";

    public string ConnectionString { get; private set; } = "";
    private string _nom = "";

    public async Task InitializeAsync()
    {
        _nom = "stock_" + Guid.NewGuid().ToString("N")[..12];
        ConnectionString = new NpgsqlConnectionStringBuilder(Serveur) { Database = _nom }.ConnectionString;
        await using var db = Contexte();
        // Interim: the migration chain does not run through yet (schema "system" missing), so the
        // database is built from the model.
        await db.Database.EnsureCreatedAsync();
    }

    // As AppDbContext.OnConfiguring does for the program's own database.
    public AppDbContext Contexte() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(ConnectionString, o => o.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery))
        .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning))
        .Options);

    public Func<DbContext> Fabrique => Contexte;

    public async Task DisposeAsync()
    {
        NpgsqlConnection.ClearAllPools();
        await using var cnx = new NpgsqlConnection(Serveur);
        await cnx.OpenAsync();
        await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_nom}\" WITH (FORCE)", cnx);
        await cmd.ExecuteNonQueryAsync();
    }
}

/// <summary>Minimal stock to act on: two depots, a product and one received lot.</summary>
internal static class Donnees
{
    public static async Task<(DepotSet principal, DepotSet annexe, LigneEntreeSet lot)> LotAsync(PgDatabase db, decimal qte = 10m)
    {
        await using var ctx = db.Contexte();
        var principal = new DepotSet { Designation = "Pharmacie", Actif = true, IsPrincipale = true };
        var annexe = new DepotSet { Designation = "Réserve", Actif = true };
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "DOLIPRANE 1G", Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true, NbrUnitesParConditionnement = 8 };
        var entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise de stock" };
        ctx.AddRange(principal, annexe, produit, entree);
        await ctx.SaveChangesAsync();
        var lot = new LigneEntreeSet { EntreeId = entree.Id, ProduitId = produit.Id, DepotSetId = principal.Id, Lot = "L1", Expiration = DateTime.Today.AddYears(1), Qte = qte, PrixVente = 250m, CodeBarre = produit.CodeBarre, Observation = "" };
        ctx.Add(lot);
        await ctx.SaveChangesAsync();
        return (principal, annexe, lot);
    }
}
