/*
 * Reads beneficiaries through the generic repository and adds two detail queries used when a
 * journal row is opened. Each query opens its own short-lived context from the factory, reads
 * without change tracking and projects straight into summary rows, newest first.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>
/// Repository du module Bénéficiaires / Assurés CHIFA.
/// </summary>
public class BeneficiaireRepository : Repository<Beneficiaire, string>
{
    public BeneficiaireRepository(Func<ChifaOfficineContext> dbContextFactory) : base(dbContextFactory)
    {
    }

    public async Task<List<FactureBenefEntry>> GetFacturesAsync(string numAssure, string rangAd, CancellationToken ct = default)
    {
        using var context = _dbContextFactory();
        return await context.Set<Facture>().AsNoTracking()
            .Where(f => f.NumAssure == numAssure && f.RangAd == rangAd)
            .OrderByDescending(f => f.DateFact)
            .Select(f => new FactureBenefEntry { NumFact = f.NumFact, DateFact = f.DateFact, NumBord = f.NumBord, MontFact = f.MontFact, MontAs = f.MontAs })
            .ToListAsync(ct);
    }

    /// <summary>
    /// Attestations are matched on the insured number only, so every rank under one number sees the
    /// same attestations, whereas invoices also filter on rank.
    /// </summary>
    public async Task<List<AttestationEntry>> GetAttestationsAsync(string numAssure, CancellationToken ct = default)
    {
        using var context = _dbContextFactory();
        return await context.Set<AttestationMc>().AsNoTracking()
            .Where(a => a.NumAssure == numAssure)
            .OrderByDescending(a => a.DateDebut)
            .Select(a => new AttestationEntry { CodeCentre = a.CodeCentre, Taux = a.Taux, DateDebut = a.DateDebut, DateFin = a.DateFin, DateFinDroit = a.DateFinDroit, Mc = a.Mc })
            .ToListAsync(ct);
    }
}
