/*
 * Answers the "chifaBeneficiaire.detail" agent request by building the detail view of one CHIFA
 * beneficiary, identified by NumAssure and RangAd. It first checks whether the employee may see
 * totals, then reads the payload and loads the beneficiary header, its invoices and the insured's
 * attestations from the CHIFA database. The assembled DTO is returned whole, or through
 * MasqueTotaux when totals are not allowed.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

public class ChifaBeneficiaireDetailHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    private readonly Func<Models.AppDbContext> _dbFactory;

    public ChifaBeneficiaireDetailHandler(ChifaDbFactory chifaDb, Func<Models.AppDbContext> dbFactory)
    {
        _chifaDb = chifaDb;
        _dbFactory = dbFactory;
    }

    public string Methode => "chifaBeneficiaire.detail";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Read before any CHIFA query; the flag is only applied at the final return.
        var voitTotaux = await GardePermission.VoitTotauxSortiesAsync(_dbFactory, requete.EmployeId, ct);

        // A missing payload becomes "", which the serializer rejects with its own exception; a
        // JSON null reaches the ArgumentException.
        var req = System.Text.Json.JsonSerializer.Deserialize<ChifaBeneficiaireDetailRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour chifaBeneficiaire.detail.");
        using var db = _chifaDb.Creer();
        var journal = await db.Set<Modules.CHIFA.Models.Beneficiaire>()
            .AsNoTracking()
            .Where(b => b.NumAssure == req.NumAssure && b.RangAd == req.RangAd)
            .Select(b => new ChifaBeneficiaireJournalDto(b.NumAssure, b.RangAd, b.Nom, b.Prenom, b.Factures.Count))
            .FirstOrDefaultAsync(ct);
        // An unknown NumAssure/RangAd pair yields null and skips the remaining queries.
        if (journal is null) return null;

        // This query is not run here; it is executed twice, so nbFactures counts all invoices
        // while the list below keeps only the 200 most recent.
        var factures = db.Set<Modules.CHIFA.Models.Facture>()
            .AsNoTracking()
            .Where(f => f.NumAssure == req.NumAssure && f.RangAd == req.RangAd);
        int nbFactures = await factures.CountAsync(ct);

        var lignesFactures = (await factures
            .OrderByDescending(f => f.DateFact)
            .Take(200)
            .Select(f => new { f.NumFact, f.DateFact, f.NumBord, f.MontFact, f.MontAs })
            .ToListAsync(ct))
            .Select(f => new ChifaFactureBenefDto(f.NumFact, f.DateFact, f.NumBord, f.MontFact ?? 0m, f.MontAs ?? 0m))
            .ToList();

        var lignes = (await db.Set<Modules.CHIFA.Models.AttestationMc>()
            .AsNoTracking()
            .Where(a => a.NumAssure == req.NumAssure)
            .OrderByDescending(a => a.DateDebut)
            .Select(a => new { a.CodeCentre, a.Taux, a.DateDebut, a.DateFin, a.DateFinDroit, a.Mc })
            .ToListAsync(ct))
            .Select(a => new ChifaAttestationDto(a.CodeCentre, a.Taux,
                Modules.CHIFA.Exploration.ChifaCodes.DateReelle(a.DateDebut),
                Modules.CHIFA.Exploration.ChifaCodes.DateReelle(a.DateFin),
                Modules.CHIFA.Exploration.ChifaCodes.DateReelle(a.DateFinDroit),
                a.Mc ?? false))
            .ToList();

        var dtoComplet = new ChifaBeneficiaireDetailDto(journal, lignesFactures, lignes, nbFactures);
        return voitTotaux ? dtoComplet : MasqueTotaux.SansTotaux(dtoComplet);
    }
}
