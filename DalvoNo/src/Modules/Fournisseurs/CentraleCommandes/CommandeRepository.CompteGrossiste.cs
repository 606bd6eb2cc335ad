/*
 * Builds a supplier's account summary from the supplier row, its positive-total entries and its
 * bills still to be invoiced, all read through one short-lived context. The balance and entries go
 * to EcheanceDuSolde against today's date, and the bills' totals are summed and rounded before the
 * record is returned.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    private async Task<CompteGrossiste> CompteGrossisteAsync(Guid fournisseurId, CancellationToken ct)
    {
        using var db = _dbContextFactory();

        var fournisseur = await db.Set<FournisseurSet>()
            .AsNoTracking()
            .Where(f => f.Id == fournisseurId)
            .Select(f => new { f.Nom, f.Solde, f.DelaiEcheanceJours })
            .FirstOrDefaultAsync(ct);

        // An unknown supplier id yields an empty summary with zero amounts instead of an
        // exception.
        if (fournisseur == null)
            return new CompteGrossiste(null, 0m, null, false, 0m, 0m, 0);

        var entrees = await db.Set<EntreeFournisseurSet>()
            .AsNoTracking()
            .Where(e => e.FournisseurId == fournisseurId && e.TotalNet > 0m)
            .Select(e => new { e.Id, e.DateEntree, e.TotalNet, e.Echeance })
            .ToListAsync(ct);

        var (echeance, echu, montantEchu) = EcheanceDuSolde(
            fournisseur.Solde,
            entrees.Select(e => (e.DateEntree, e.TotalNet, e.Echeance, e.Id)).ToList(),
            DateTime.Today);

        var bons = await BonsAFacturerAsync(db, fournisseurId, ct);
        var totalBons = bons.Sum(b => b.Item3);

        return new CompteGrossiste(
            fournisseur.Nom,
            fournisseur.Solde,
            echeance,
            echu,
            montantEchu,
            Math.Round(totalBons, 2, MidpointRounding.AwayFromZero),
            fournisseur.DelaiEcheanceJours);
    }
}
