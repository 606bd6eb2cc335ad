using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Query;

namespace DalvoNo.Modules.Statistiques.Analyse;

/// <summary>
/// Accès aux données du tableau de bord. Les requêtes passent par le moteur de cube
/// (<see cref="CubeQuery"/>).
/// </summary>
public class AnalyseRepository
{
    private readonly CubeQuery _cube;
    private readonly Func<AppDbContext> _contexte;

    public AnalyseRepository(Func<DbContext> dbContextFactory)
    {
        // The factory must return an AppDbContext, or this cast throws InvalidCastException on
        // first use, not at construction.
        _contexte = () => (AppDbContext)dbContextFactory();
        // The cube shares this same factory, so both open contexts the same way.
        _cube = new CubeQuery(_contexte);
    }

    /// <summary>Clé entière d'une date du calendrier.</summary>
    public static int DateKey(DateTime d) => CubeQuery.DateKey(d);

    /// <summary>Le tableau de croisement (lignes/colonnes × mesures) — voir CubeQuery.ExecuteAsync.</summary>
    public Task<CubeResultat> GetAsync(FiltreCube filtre, CancellationToken ct = default) => _cube.ExecuteAsync(filtre, ct);

    /// <summary>Fournisseurs (Id, Nom), triés par nom.</summary>
    public async Task<List<(Guid Id, string Nom)>> ListerFournisseursAsync(CancellationToken ct = default)
    {
        // Each call opens its own context and disposes it when the method returns.
        using var ctx = _contexte();
        // Read-only and not tracked. The anonymous projection stays in the query because value
        // tuples cannot be built in an expression tree. Sorting runs on the server, so name order
        // follows the database collation.
        var liste = await ctx.Fournisseurs.AsNoTracking()
            .Select(f => new { f.Id, f.Nom }).OrderBy(f => f.Nom).ToListAsync(ct);
        return liste.Select(f => (f.Id, f.Nom)).ToList();
    }
}
