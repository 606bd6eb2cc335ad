/*
 * Adds to the generic CM invoice repository a query that loads the detail lines of one invoice,
 * ordered by NumEnr and then NumLot, each with its product name.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.CHIFA.Models;
using EntiteFact = DalvoNo.Modules.CHIFA.Models.FactureCm;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Données de la liste Factures CM.</summary>
public class FactureCmRepository(Func<ChifaOfficineContext> dbContextFactory)
    : Repository<EntiteFact, string>(dbContextFactory)
{
    public async Task<List<LigneFactureCmEntry>> GetLignesAsync(
        string numFact, CancellationToken ct = default)
    {
        // A new context is created for each call and disposed on return, so no tracked entities
        // remain between calls.
        using var ctx = dbContextFactory();
        // ProduitNom comes from a correlated subquery in the projection: the first Medicaments
        // name with the same NumEnr, or null when none matches.
        var rows = await ctx.DetailFactCms.AsNoTracking()
            .Where(l => l.NumFact == numFact)
            .OrderBy(l => l.NumEnr).ThenBy(l => l.NumLot)
            .Select(l => new LigneFactureCmEntry
            {
                NumEnr = l.NumEnr,
                ProduitNom = ctx.Medicaments.Where(m => m.NumEnr == l.NumEnr).Select(m => m.NomCom).FirstOrDefault(),
                Qte = l.Qte,
                QteAccord = l.QteAccord,
                QteRej = l.QteRej,
                Ppa = l.Ppa,
                Mont = l.Mont,
                DecisionCm = l.DecisionCm,
            })
            .ToListAsync(ct);
        return rows;
    }
}
