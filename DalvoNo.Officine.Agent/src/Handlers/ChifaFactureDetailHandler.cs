/*
 * Reads one CHIFA invoice by its number through a context from ChifaDbFactory, optionally adds its
 * lines, then looks up the beneficiary's stored phone in the local application database using the
 * invoice's insured number and rank. An unknown number yields null.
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
/// Méthode <c>chifaFacture.detail</c> : une facture CHIFA, avec lignes facultatives.
/// </summary>
public class ChifaFactureDetailHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    private readonly Func<AppDbContext> _dbFactory;

    public ChifaFactureDetailHandler(ChifaDbFactory chifaDb, Func<AppDbContext> dbFactory)
    {
        _chifaDb = chifaDb;
        _dbFactory = dbFactory;
    }

    public string Methode => "chifaFacture.detail";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var req = requete.Params.GetPropertyOrDefault<ChifaFactureDetailRequest>()
                  ?? throw new ArgumentException("ChifaFactureDetailRequest attendu.");

        // A fresh context is created on each call and disposed when the method returns.
        await using var db = _chifaDb.Creer();

        var facture = await db.Factures.AsNoTracking().Where(f => f.NumFact == req.NumFact)
            .Select(ChifaProjections.ProjectionFacture).FirstOrDefaultAsync(ct);
        // An unknown invoice returns null before any line or phone query runs.
        if (facture is null)
            return null;

        // Stays null when lines are not requested, unlike an empty list for an invoice without
        // lines.
        IReadOnlyList<ChifaLigneFactureDto>? lignes = null;
        if (req.AvecLignes)
        {
            // The projected rows are loaded first, then only each row's Ligne is kept.
            lignes = (await db.DetailFacts.AsNoTracking().Where(l => l.NumFact == req.NumFact)
                .Select(ChifaProjections.ProjectionLigne).ToListAsync(ct)).Select(l => l.Ligne).ToList();
        }

        // Téléphone mémorisé du bénéficiaire : requête séparée sur la base locale.
        var tel = await TelephonesBeneficiaires.ResoudreAsync(() => _dbFactory(), new[] { (facture.NumAssure, facture.RangAd) }, ct);

        // Both phone fields read the same key and stay null when no phone is stored.
        return new ChifaFactureDetailDto(ChifaProjections.VersDto(facture), lignes)
        {
            Telephone = tel.TryGetValue(TelephonesBeneficiaires.Cle(facture.NumAssure, facture.RangAd), out var x)
                ? x.Numero : null,
            TelephoneFamille = tel.TryGetValue(TelephonesBeneficiaires.Cle(facture.NumAssure, facture.RangAd), out var y)
                ? y.DeLaFamille : null,
        };
    }
}
