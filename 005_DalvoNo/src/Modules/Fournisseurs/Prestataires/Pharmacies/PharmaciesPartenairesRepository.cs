using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Pharmacies;

public class PharmaciesPartenairesRepository : Repository<PharmaciePartenaireSet>
{
    /// <summary>
    /// The cache is static, so the first load is shared by every repository instance until the
    /// setter replaces it.
    /// </summary>
    private static IEnumerable<ForeignKeyEntity>? pharmacies;
    public IEnumerable<ForeignKeyEntity>? Pharmacies
    {
        get
        {
            // Loaded once on first read; later database changes are not seen until the property is
            // set back to null.
            if (pharmacies == null)
            {
                using var db = _dbContextFactory();
                pharmacies = [.. db.Set<PharmaciePartenaireSet>().Select(p => new ForeignKeyEntity
                {
                    Id = p.Id,
                    Value = p.Nom
                })];
            }
            return pharmacies;
        }
        set => pharmacies = value;
    }

    public PharmaciesPartenairesRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory) { }

    // ── Fusion de pharmacies partenaires ──

    /// <summary>Candidats à la fusion (toutes les pharmacies partenaires, triées par nom).</summary>
    public async Task<List<PharmacieMergeRow>> GetMergeCandidatesAsync()
    {
        await using var context = _dbContextFactory();
        // Read-only projection, so no entities are tracked, sorted by name for display.
        return await context.Set<PharmaciePartenaireSet>().AsNoTracking()
            .OrderBy(p => p.Nom)
            .Select(p => new PharmacieMergeRow(p.Id, p.Nom, p.Telephone1, p.Actif,
                p.SoldeGlobal, p.PortalPharmacieId))
            .ToListAsync();
    }
}
