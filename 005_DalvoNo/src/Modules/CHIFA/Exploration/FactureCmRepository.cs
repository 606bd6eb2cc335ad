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
        // Each call opens its own short-lived context from the factory and disposes it afterwards.
        using var ctx = dbContextFactory();
        // This is a read-only query with no tracking. The left join keeps lines whose product is
        // missing, and for those the product name stays null.
        var rows = await ctx.FactureCmLignes.AsNoTracking()
            .Where(l => l.NumFact == numFact)
            .LeftJoin(ctx.Produits.AsNoTracking(),
                l => l.NumProd, p => p.NumProd,
                (l, p) => new { Line = l, Prod = p })
            .OrderBy(x => x.Line.NumFact).ThenBy(x => x.Line.NumBord).ThenBy(x => x.Line.CodeCentre)
            .Select(x => new LigneFactureCmEntry
            {
                NumEnr = x.Line.NumEnr,
                ProduitNom = x.Prod != null ? (x.Prod.DesiProd ?? x.Prod.NomProd ?? x.Prod.NomPriv) : null,
                Qte = x.Line.QteConso,
                QteAccord = x.Line.QteAccord,
                QteRej = x.Line.QteRej,
                Ppa = x.Line.Ppa,
                Mont = x.Line.Mont,
                DecisionCm = x.Line.DecisionCm,
            })
            .ToListAsync(ct);
        return rows;
    }
}
