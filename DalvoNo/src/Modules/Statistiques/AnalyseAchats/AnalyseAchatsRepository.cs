using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Query;

namespace DalvoNo.Modules.Statistiques.AnalyseAchats;

/// <summary>
/// Accès aux achats pour l'écran "Analyse d'achats" : délègue au CubeAchatsQuery
/// partagé.
/// </summary>
public class AnalyseAchatsRepository
{
    private readonly Func<AppDbContext> _contexte;
    private readonly CubeAchatsQuery _cube;

    public AnalyseAchatsRepository(Func<AppDbContext> dbContextFactory)
    {
        // The null check runs before the cube is built, so a missing factory fails here instead of
        // on the first query.
        _contexte = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _cube = new CubeAchatsQuery(_contexte);
    }

    /// <summary>Exécute le cube achats (totaux, série, classement, brut, ticket moy.).</summary>
    public Task<CubeAchatsResultat> GetAsync(
        FiltreCubeAchats filtre, CancellationToken ct = default)
        => _cube.ExecuteAsync(filtre, ct);

    /// <summary>Fournisseurs triés par nom — alimente l'axe Fournisseur du cube.</summary>
    public async Task<List<(Guid Id, string Nom)>> ListerFournisseursAsync(CancellationToken ct = default)
    {
        // Each call opens its own context from the factory and disposes it when the method
        // returns.
        await using AppDbContext ctx = _contexte();
        // Only Id and Nom are selected, and the database does the sorting by name.
        var fs = await ctx.Fournisseurs.AsNoTracking()
            .Select(f => new { Id = f.Id, Nom = f.Nom })
            .OrderBy(f => f.Nom)
            .ToListAsync(ct);
        // Tuples are built after materialization, once the rows are in memory.
        return fs.Select(f => (f.Id, f.Nom)).ToList();
    }
}
