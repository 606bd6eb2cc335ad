using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Accès read-only au catalogue médicaments et à l'historique des tarifs (Tarif).</summary>
public class MedicamentCatalogueRepository : Repository<Medicament>
{
    public MedicamentCatalogueRepository(Func<ChifaOfficineContext> dbContextFactory) : base(dbContextFactory)
    {
    }

    /// <summary>Tarifs d'un médicament, les plus récents en premier.</summary>
    public async Task<List<TarifEntry>> GetTarifsAsync(string? numEnr, CancellationToken ct = default)
    {
        // Each call opens its own context and disposes it on return, so queries share no tracked
        // state.
        using var context = _dbContextFactory();
        // No tracking, because the rows are projected into read-only entries and never saved.
        return await context.Set<Tarif>().AsNoTracking()
            .Where(t => t.NumEnr == numEnr)
            .OrderByDescending(t => t.DDebut)
            .Select(t => new TarifEntry
            {
                DDebut = t.DDebut, DFin = t.DFin, MontantTarif = t.MontantTarif
            })
            .ToListAsync(ct);
    }
}
