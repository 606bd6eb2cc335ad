using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Pharmacies;

public class PharmaciesPartenairesRepository : Repository<PharmaciePartenaireSet>
{
    /// <summary>
    /// The cache is static, so the first load is shared by every repository instance until the
    /// setter replaces it; saving a pharmacy and the merge reset it.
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

    // Une pharmacie enregistrée (créée ou modifiée) se relit dans les listes.
    public override async Task<PharmaciePartenaireSet> AddAsync(PharmaciePartenaireSet entity, DbContext? dbcontext = null, params string[] unchangedProps)
    {
        var ajoutee = await base.AddAsync(entity, dbcontext, unchangedProps);
        Pharmacies = null;
        return ajoutee;
    }

    public override async Task<int> UpdateAsync(PharmaciePartenaireSet entity, DbContext? dbcontext = null, params string[] unchangedProps)
    {
        var n = await base.UpdateAsync(entity, dbcontext, unchangedProps);
        Pharmacies = null;
        return n;
    }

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
    /// <summary>
    /// Fusionne les pharmacies <paramref name="copyIds"/> dans <paramref name="principalId"/> en une
    /// transaction : échanges reçus et envoyés rattachés, soldes et totaux cumulés, lien portail repris
    /// si la principale n'en a pas, copies supprimées.
    /// </summary>
    public async Task<PharmacieMergeResult> MergePharmaciesPartenairesAsync(int principalId, IReadOnlyCollection<int>? copyIds)
    {
        copyIds = (copyIds ?? []).Where(id => id != principalId).Distinct().ToArray();
        if (copyIds.Count == 0)
            throw new InvalidOperationException("Aucune pharmacie à fusionner.");

        await using var context = _dbContextFactory();
        await using var transaction = await context.Database.BeginTransactionAsync();
        var principal = await context.Set<PharmaciePartenaireSet>().SingleOrDefaultAsync(p => p.Id == principalId)
            ?? throw new InvalidOperationException("Pharmacie principale introuvable.");
        var copies = await context.Set<PharmaciePartenaireSet>().Where(p => copyIds.Contains(p.Id)).ToListAsync();
        if (copies.Count != copyIds.Count)
            throw new InvalidOperationException("Une pharmacie à fusionner est introuvable.");

        int recus = await context.Set<EntreesEchangeRecuSet>().Where(e => copyIds.Contains(e.PharmaciePartenaireId))
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.PharmaciePartenaireId, principalId));
        int envoyes = await context.Set<SortieEchangeEnvoyeSet>().Where(e => copyIds.Contains(e.PharmaciePartenaireSetId))
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.PharmaciePartenaireSetId, principalId));

        decimal soldeInitial = copies.Sum(c => c.SoldeInitial);
        principal.SoldeInitial += soldeInitial;
        principal.TotalEchangeRecus += copies.Sum(c => c.TotalEchangeRecus);
        principal.TotalEchangeEnvoyes += copies.Sum(c => c.TotalEchangeEnvoyes);
        principal.SoldeGlobal += copies.Sum(c => c.SoldeGlobal);
        Guid? lien = principal.PortalPharmacieId is null ? copies.Select(c => c.PortalPharmacieId).FirstOrDefault(l => l is not null) : null;
        context.RemoveRange(copies);
        // Copies supprimées avant la reprise du lien : l'index unique du portail ne voit jamais deux porteurs.
        await context.SaveChangesAsync();
        if (lien is not null)
        {
            principal.PortalPharmacieId = lien;
            await context.SaveChangesAsync();
        }
        await transaction.CommitAsync();
        Pharmacies = null;
        return new PharmacieMergeResult(copies.Count, recus, envoyes, soldeInitial, lien is not null);
    }
}
