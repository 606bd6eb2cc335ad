/*
 * Returns one CHIFA medical-account invoice with its lines, looked up by the NumFact in the
 * request payload. A single CHIFA context serves both queries. The header is read through the
 * projection shared with the invoice list. Only when the header exists are the lines read and
 * joined to product names.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Détail d'une facture CompteMedical CHIFA : en‑tête + lignes.</summary>
public class ChifaFactureCmDetailHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    private readonly Func<Models.AppDbContext> _dbFactory;
    public ChifaFactureCmDetailHandler(ChifaDbFactory chifaDb, Func<Models.AppDbContext> dbFactory)
    {
        _chifaDb = chifaDb;
        _dbFactory = dbFactory;
    }

    public string Methode => "chifaFactureCm.detail";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A missing payload becomes an empty string, which System.Text.Json rejects with a
        // JsonException. The ArgumentException covers a payload that deserializes to null, such as
        // the JSON literal null.
        var req = JsonSerializer.Deserialize<ChifaFactureCmDetailRequest>(requete.PayloadJson ?? "", WireJson.Options)
                  ?? throw new ArgumentException("Charge utile absente pour chifaFactureCm.detail.");

        await using var db = _chifaDb.Creer();
        var f = await db.Set<Modules.CHIFA.Models.FactureCm>().AsNoTracking()
            .Where(f => f.NumFact == req.NumFact)
            .Select(ChifaProjections.ProjectionFactureCm).FirstOrDefaultAsync(ct);
        // An unknown NumFact yields null rather than an exception, and the lines query is skipped.
        if (f is null) return null;

        // Lines are fetched by the same NumFact as the header, ordered by product for a stable
        // listing.
        var lignes = await db.Set<Modules.CHIFA.Models.DetailFactCm>().AsNoTracking()
            .Where(d => d.NumFact == req.NumFact)
            .OrderBy(d => d.NumEnr)
            .Select(d => new { d.NumEnr, Produit = db.Set<Modules.CHIFA.Models.Medicament>().Where(m => m.NumEnr == d.NumEnr).Select(m => m.NomCom).FirstOrDefault() ?? d.NumEnr, d.Qte, d.QteAccord,
                               d.QteRej, d.Ppa, d.Mont, d.DecisionCm })
            .ToListAsync(ct);

        // Each line's Produit is the commercial name of the Medicament with the same NumEnr, or
        // the NumEnr itself when no name is found. Null accepted or rejected quantities are
        // reported as 0.
        return new ChifaFactureCmDetailDto(ChifaProjections.VersDto(f),
            lignes.Select(l => new ChifaLigneFactureCmDto(l.NumEnr, l.Produit, l.Qte, l.QteAccord ?? 0m,
                                                         l.QteRej ?? 0m, l.Ppa, l.Mont, l.DecisionCm)).ToList());
    }
}
