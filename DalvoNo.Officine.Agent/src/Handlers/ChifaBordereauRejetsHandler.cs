/*
 * Handles the agent method chifaBordereau.rejets. It looks up a bordereau's number, centre code
 * and transfer amount by id, then loads that bordereau's invoices for reconciliation and its CNAS
 * payment journal, and hands both to BordereauRejetAnalyse. The analysis is mapped to DTOs:
 * invoice totals and status per invoice, with medicine lines nested under each. It returns null
 * when no bordereau matches the id or its number is blank.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Handler <c>chifaBordereau.rejets</c> : analyse un bordereau à partir du journal de
/// paiement CNAS pour identifier les rejets, facture par facture et médicament par médicament.
/// </summary>
public class ChifaBordereauRejetsHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;

    public ChifaBordereauRejetsHandler(ChifaDbFactory chifaDb) => _chifaDb = chifaDb;

    public string Methode => "chifaBordereau.rejets";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty payload makes Deserialize throw a JsonException, while a JSON null literal
        // deserializes to null and raises the ArgumentException.
        var req = JsonSerializer.Deserialize<ChifaBordereauDetailRequest>(
                      requete.PayloadJson ?? "", WireJson.Options)
                  ?? throw new ArgumentException("Charge utile absente pour chifaBordereau.rejets.");

        string? numBord;
        string? codeCentre;
        decimal montantCnas;
        // This context is disposed before the repository and the tracking service open their own
        // contexts from the factory.
        using (var db = _chifaDb.Creer())
        {
            var bordereau = await db.Set<Bordereau>().AsNoTracking()
                .Where(x => x.IdBord == req.IdBord)
                .Select(x => new { x.NumBord, x.CodeCentre, x.MontVir })
                .FirstOrDefaultAsync(ct);

            numBord = bordereau?.NumBord;
            codeCentre = bordereau?.CodeCentre;
            // A missing bordereau or a null MontVir both give 0.
            montantCnas = bordereau?.MontVir ?? 0m;
        }

        if (string.IsNullOrWhiteSpace(numBord))
            return null;

        var repo = new BordereauRepository(() => _chifaDb.Creer());
        var factures = await repo.GetFacturesForReconciliationAsync(numBord, ct);

        var suivi = new ChifaBordereauSuiviService(() => _chifaDb.Creer());
        // A null centre code is passed on as an empty string.
        var journal = await suivi.GetJournalPaiementAsync(numBord, codeCentre ?? "", ct);

        // The third argument is true only when the bordereau records a transfer amount above zero.
        var analyse = BordereauRejetAnalyse.Analyser(factures, journal, montantCnas > 0);

        // When the analysis is not verified, its message is replaced by a fixed text saying the
        // CNAS payment journal is unavailable.
        return new ChifaBordereauRejetsDto(
            Verifie: analyse.Verifie,
            Message: analyse.Verifie ? analyse.Message : "Journal de paiement CNAS indisponible (bordereau non encore traité, ou service injoignable).",
            NbFactures: analyse.NbFactures,
            NbPaye: analyse.NbPaye,
            NbRejetPartiel: analyse.NbRejetPartiel,
            NbRejetTotal: analyse.NbRejetTotal,
            TotalFacture: analyse.TotalFacture,
            TotalPaye: analyse.TotalPaye,
            Factures: analyse.Factures.Select(f => new ChifaRejetFactureDto(
                f.NumFact,
                f.NumAssure,
                f.BeneficiaireNom,
                f.DateFact,
                f.Statut.ToString(),
                f.MontantFacture,
                f.MontantPaye,
                f.Ecart,
                f.BaseTiersPaye,
                f.MontMajPaye,
                f.FaePaye,
                f.Medicaments?.Select(m => new ChifaRejetMedDto(m.NumEnr, m.Medicament, m.Qte, m.Mont, m.RejetProbable)).ToList()
            )).ToList());
    }
}
