/*
 * Serves the chifaFactures.list agent method. It reads CHIFA invoices filtered by an optional date
 * range and insured number, newest first, and loads their detail lines in one batched query when
 * asked. It then looks up stored beneficiary phones through a separate local AppDbContext call and
 * merges everything into one DTO per invoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Méthode <c>chifaFactures.list</c> : journal des factures CHIFA d'une période,
/// avec lignes facultatives. Cœur métier : <see cref="ChifaProjections"/> +
/// <see cref="ChifaDbFactory"/>.
/// </summary>
public class ChifaFacturesListHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    private readonly Func<AppDbContext> _dbFactory;

    public ChifaFacturesListHandler(ChifaDbFactory chifaDb, Func<AppDbContext> dbFactory)
    {
        _chifaDb = chifaDb;
        _dbFactory = dbFactory;
    }

    public string Methode => "chifaFactures.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Missing parameters fall back to a default PeriodeJournalRequest instead of being
        // rejected.
        var req = requete.Params.GetPropertyOrDefault<PeriodeJournalRequest>() ?? new PeriodeJournalRequest();

        await using var db = _chifaDb.Creer();

        var q = db.Factures.AsNoTracking();
        // Du starts at midnight and Au ends at TimeOnly.MaxValue, so both bounds take whole days:
        // Du and Au set to the same day cover that entire day.
        if (req.Du is { } du) { var d = du.ToDateTime(TimeOnly.MinValue); q = q.Where(f => f.DateFact >= d); }
        if (req.Au is { } au) { var a = au.ToDateTime(TimeOnly.MaxValue); q = q.Where(f => f.DateFact <= a); }
        // The beneficiary filter is trimmed, then matched exactly against NumAssure.
        if (!string.IsNullOrWhiteSpace(req.Beneficiaire)) { var nss = req.Beneficiaire.Trim(); q = q.Where(f => f.NumAssure == nss); }
        var factures = await q.OrderByDescending(f => f.DateFact).Select(ChifaProjections.ProjectionFacture).ToListAsync(ct);

        IReadOnlyDictionary<string, List<ChifaLigneFactureDto>>? lignesParFacture = null;
        // Skipped when no invoice matched, so no line query runs with an empty list.
        if (req.AvecLignes && factures.Count > 0)
        {
            // All lines are fetched in a single query over the distinct invoice numbers and
            // grouped by NumFact below, rather than one query per invoice.
            var numsFactures = factures.Select(f => f.NumFact).Distinct().ToList();
            var lignes = await db.DetailFacts.AsNoTracking().Where(l => numsFactures.Contains(l.NumFact))
                .Select(ChifaProjections.ProjectionLigne).ToListAsync(ct);
            lignesParFacture = lignes.GroupBy(l => l.NumFact).ToDictionary(g => g.Key, g => g.Select(l => l.Ligne).ToList());
        }

        // Téléphones mémorisés des bénéficiaires : requête séparée sur la base locale.
        var telephones = await TelephonesBeneficiaires.ResoudreAsync(() => _dbFactory(), factures
            .Select(x => (x.NumAssure, x.RangAd)).Distinct(), ct);

        var items = factures.Select(x =>
        {
            var trouve = telephones.TryGetValue(TelephonesBeneficiaires.Cle(x.NumAssure, x.RangAd), out var tel);
            // When lines were requested, an invoice without any gets an empty list, and a null
            // NumFact is looked up as "". With no stored phone, Telephone is null and
            // TelephoneFamille is false.
            var dto = ChifaProjections.VersDto(x) with
            {
                Lignes = req.AvecLignes && lignesParFacture is not null
                    ? lignesParFacture.GetValueOrDefault(x.NumFact ?? "") ?? new List<ChifaLigneFactureDto>()
                    : null,
                Telephone = trouve ? tel.Numero : null,
                TelephoneFamille = trouve && tel.DeLaFamille
            };
            return dto;
        }).ToList();
        return items;
    }
}
