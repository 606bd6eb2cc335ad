/*
 * Gives each test class its own PostgreSQL database, created under a random name on the configured
 * server. The database is migrated in InitializeAsync and dropped in DisposeAsync. Contexte and
 * Fabrique hand out new AppDbContext instances bound to it. Donnees uses them to seed suppliers
 * and received lots, saving in the order that lets generated keys flow into dependent rows.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Models;

namespace Fournisseurs.Tests;

/// <summary>
/// A throw-away PostgreSQL database per test class on the server named by DALVONO_PG_CONN, built
/// with the program's own migrations.
/// </summary>
public sealed class PgDatabase : IAsyncLifetime
{
    /// <summary>
    /// Set in the static constructor so it is in force before any Npgsql connection opens; it lets
    /// the local DateTime values from DateTime.Now and DateTime.Today used in these tests be
    /// written to timestamp columns.
    /// </summary>
    static PgDatabase() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    private static readonly string Serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
        ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";

    public string ConnectionString { get; private set; } = "";
    private string _nom = "";

    public async Task InitializeAsync()
    {
        // The prefix fourn_ plus 12 hex digits of a GUID keeps names unique per class and well
        // under PostgreSQL's 63-character identifier limit.
        _nom = "fourn_" + Guid.NewGuid().ToString("N")[..12];
        // Same server and credentials, with only the database changed.
        ConnectionString = new NpgsqlConnectionStringBuilder(Serveur) { Database = _nom }.ConnectionString;
        await using var db = Contexte();
        // MigrateAsync creates the missing database and applies every migration, so the schema is
        // the program's own.
        await db.Database.MigrateAsync();
    }

    // As AppDbContext.OnConfiguring does for the program's own database.
    public AppDbContext Contexte() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(ConnectionString, o => o.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery))
        .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning))
        .Options);

    /// <summary>
    /// The method group serves as a factory for repositories that take Func&lt;DbContext&gt;; each
    /// call gives a new context.
    /// </summary>
    public Func<DbContext> Fabrique => Contexte;

    public async Task DisposeAsync()
    {
        // Closes pooled connections to the test database before it is dropped, and FORCE ends any
        // other session still attached.
        NpgsqlConnection.ClearAllPools();
        // Connects to the server's configured database, because PostgreSQL cannot drop the
        // database a session is using.
        await using var cnx = new NpgsqlConnection(Serveur);
        await cnx.OpenAsync();
        await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_nom}\" WITH (FORCE)", cnx);
        await cmd.ExecuteNonQueryAsync();
    }
}

/// <summary>Minimal data to act on: suppliers, a product, a received lot.</summary>
internal static class Donnees
{
    /// <summary>
    /// Saves a new active supplier in its own short-lived context; the returned object has its Id
    /// set and is no longer tracked once that context is disposed.
    /// </summary>
    public static async Task<FournisseurSet> FournisseurAsync(PgDatabase db, string nom, decimal soldeInitial = 0m)
    {
        await using var ctx = db.Contexte();
        var f = new FournisseurSet { Id = Guid.NewGuid(), Nom = nom, Actif = true, SoldeInitial = soldeInitial };
        ctx.Add(f);
        await ctx.SaveChangesAsync();
        return f;
    }

    /// <summary>A supplier receipt of one lot of a new product.</summary>
    public static async Task<(EntreeFournisseurSet entree, LigneEntreeSet lot)> AchatAsync(PgDatabase db, Guid fournisseurId, decimal montant, decimal qte = 10m)
    {
        await using var ctx = db.Contexte();
        // Reuses the first depot in the database if there is one; otherwise a new principal depot
        // is made.
        var depot = await ctx.Set<DepotSet>().FirstOrDefaultAsync() ?? new DepotSet { Designation = "Pharmacie", Actif = true, IsPrincipale = true };
        // Each call makes a fresh product, with a 13-character barcode cut from a GUID so repeated
        // calls do not collide.
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "DOLIPRANE 1G", Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true, NbrUnitesParConditionnement = 8 };
        var entree = new EntreeFournisseurSet { FournisseurId = fournisseurId, DateEntree = DateTime.Today, TotalNetFacture = montant };
        ctx.AddRange(produit, entree);
        // An Id of 0 means the depot was just built here and has not been stored yet.
        if (depot.Id == 0) ctx.Add(depot);
        // The first save generates the entry's and the depot's keys, which the lot row below
        // needs.
        await ctx.SaveChangesAsync();
        // PrixAchatTtc of 180 and the default Qte of 10 are the figures other tests read back.
        var lot = new LigneEntreeSet { EntreeId = entree.Id, ProduitId = produit.Id, DepotSetId = depot.Id, Lot = "L1", Expiration = DateTime.Today.AddYears(1), Qte = qte, PrixVente = 250m, PrixAchatTtc = 180m, CodeBarre = produit.CodeBarre, Observation = "" };
        ctx.Add(lot);
        await ctx.SaveChangesAsync();
        return (entree, lot);
    }
}
