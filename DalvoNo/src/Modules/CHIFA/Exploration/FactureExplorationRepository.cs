/*
 * Read-only queries over invoices and their lines. Each method opens its own context from the
 * factory kept by the base repository, disposes it on return, and reads without change tracking.
 * The insured history and the multi-criteria search share one header projection, sort newest
 * invoice first and keep at most max rows. The last-delivery lookup joins lines to invoices in
 * SQL, then keeps the latest care date per code in memory. Insured numbers match either exactly or
 * against the trimmed stored value, so stored values with spaces still match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using FactureEntity = DalvoNo.Modules.CHIFA.Models.Facture;
using DalvoNo.Core.DataAccess;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>
/// Accès en lecture seule aux factures pour le module Exploration : recherche,
/// journal d'un assuré et lignes de facture.
/// </summary>
public class FactureExplorationRepository : Repository<FactureEntity, string>
{
    /// <summary>
    /// The factory goes to the base class, which keeps it as _dbContextFactory; every method here
    /// calls it once per query.
    /// </summary>
    public FactureExplorationRepository(Func<ChifaOfficineContext> dbContextFactory)
        : base(dbContextFactory)
    {
    }

    /// <summary>
    /// Kept as an expression so EF turns it into SQL columns. A missing beneficiary gives null
    /// names. NbLignes becomes a count subquery, so the lines themselves are never loaded.
    /// </summary>
    private static readonly Expression<Func<FactureEntity, FactureJournalEntry>> ProjectionEntete = f => new FactureJournalEntry
    {
        Id = f.NumFact,
        NumFact = f.NumFact,
        DateFact = f.DateFact,
        NumAssure = f.NumAssure,
        RangAd = f.RangAd,
        BeneficiaireNom = f.Beneficiaire != null ? f.Beneficiaire.Nom : null,
        BeneficiairePrenom = f.Beneficiaire != null ? f.Beneficiaire.Prenom : null,
        NumBord = f.NumBord,
        CodeCentre = f.CodeCentre,
        Etat = f.Etat,
        Prescripteur = f.Prescripteur,
        DateSoin = f.DateSoin,
        MontFact = f.MontFact,
        MontAs = f.MontAs,
        MontOff = f.MontOff,
        NbLignes = f.DetailFacts.Count
    };

    /// <summary>Dernières factures d'un assuré (par NSS), plus récentes d'abord.</summary>
    public async Task<List<FactureJournalEntry>> GetHistoriqueParNssAsync(
        string nss,
        int max = 30,
        CancellationToken ct = default)
    {
        nss = nss?.Trim();
        // A null or blank NSS returns an empty list without opening a context.
        if (string.IsNullOrEmpty(nss)) return new List<FactureJournalEntry>();

        using var context = _dbContextFactory();

        // Ordering comes before Take, so the result is the max most recent invoices, not max
        // arbitrary ones.
        return await context.Set<FactureEntity>()
            .AsNoTracking()
            .Where(f => f.NumAssure == nss || f.NumAssure!.Trim() == nss)
            .OrderByDescending(f => f.DateFact)
            .Take(max)
            .Select(ProjectionEntete)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Dernière délivrance de chaque code (NumEnr) d'une prescription pour un
    /// assuré (NSS), parmi les factures existantes.
    /// L'absence d'un code = aucune délivrance connue.
    /// </summary>
    public async Task<Dictionary<string, DerniereDelivrance>> GetDernieresDelivrancesAsync(
        string nss,
        IReadOnlyCollection<string> numEnrs,
        CancellationToken ct = default)
    {
        // Keys ignore case, so callers can look up a code in any case; a code with no known
        // delivery has no key.
        var map = new Dictionary<string, DerniereDelivrance>(StringComparer.OrdinalIgnoreCase);
        nss = nss?.Trim();
        if (string.IsNullOrEmpty(nss) || numEnrs == null || numEnrs.Count == 0) return map;

        // Blank codes are dropped and the rest are trimmed and deduplicated ignoring case; for
        // example "A1 ", "a1" and " " become the single code "A1".
        var codes = numEnrs.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (codes.Count == 0) return map;

        using var context = _dbContextFactory();

        // Join factures ⋈ lignes sur NumFact ; seules les factures avec une date de soin comptent
        var lignes = await context.Set<DetailFact>()
            .AsNoTracking()
            .Join(context.Set<FactureEntity>().AsNoTracking(),
                  d => d.NumFact,
                  f => f.NumFact,
                  (d, f) => new { d, f })
            .Where(x => (x.f.NumAssure == nss || x.f.NumAssure!.Trim() == nss)
                        && x.f.DateSoin != null
                        && codes.Contains(x.d.NumEnr))
            .Select(x => new { x.d.NumEnr, x.f.DateSoin, x.d.DureeTrait, x.f.NumFact })
            .ToListAsync(ct);

        // Grouping happens in memory and ignores case, so codes that differ only in case from the
        // database fall into one group.
        foreach (var g in lignes.GroupBy(l => l.NumEnr, StringComparer.OrdinalIgnoreCase))
        {
            // The line with the latest care date wins.
            var l = g.OrderByDescending(x => x.DateSoin).First();
            // DateSoin has a value because the query kept only invoices with a care date. A null
            // treatment length counts as 0, and Math.Round uses banker's rounding by default, so
            // 2.5 gives 2 and 3.5 gives 4.
            map[g.Key] = new DerniereDelivrance(g.Key, l.DateSoin!.Value, (int)Math.Round(l.DureeTrait ?? 0), l.NumFact);
        }
        return map;
    }

    /// <summary>
    /// Recherche multi-critères dans le journal. Les filtres vides sont
    /// ignorés ; tous les filtres fournis sont combinés en ET.
    /// </summary>
    public async Task<List<FactureJournalEntry>> RechercherAsync(
        string? numFact,
        string? numAssure,
        string? nomBeneficiaire,
        DateTime? du,
        DateTime? au,
        int max = 100,
        CancellationToken ct = default)
    {
        using var context = _dbContextFactory();

        var requete = context.Set<FactureEntity>().AsNoTracking();

        if (!string.IsNullOrWhiteSpace(numFact))
        {
            // ILike is a case-insensitive LIKE, and the surrounding % signs make it a substring
            // match: "12" finds every invoice number that contains 12.
            var motif = $"%{numFact.Trim()}%";
            requete = requete.Where(f => EF.Functions.ILike(f.NumFact, motif));
        }

        if (!string.IsNullOrWhiteSpace(numAssure))
        {
            var motif = $"%{numAssure.Trim()}%";
            requete = requete.Where(f => f.NumAssure != null && EF.Functions.ILike(f.NumAssure, motif));
        }

        if (!string.IsNullOrWhiteSpace(nomBeneficiaire))
        {
            var motif = $"%{nomBeneficiaire.Trim()}%";
            requete = requete.Where(f => f.Beneficiaire != null
                && (EF.Functions.ILike(f.Beneficiaire.Nom, motif)
                    || EF.Functions.ILike(f.Beneficiaire.Prenom, motif)));
        }

        // Borne haute exclusive (lendemain de « au ») : la journée « au » est incluse en entier
        if (du.HasValue)
            requete = requete.Where(f => f.DateFact >= du.Value.Date);
        if (au.HasValue)
        {
            // If au is 14:00 on day D, lendemain is midnight at the start of D+1, so invoices
            // dated any time on day D still pass.
            var lendemain = au.Value.Date.AddDays(1);
            requete = requete.Where(f => f.DateFact < lendemain);
        }

        // Every filter added above is chained with Where, so they apply together before the sort
        // and the cap.
        return await requete
            .OrderByDescending(f => f.DateFact)
            .Take(max)
            .Select(ProjectionEntete)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The number is trimmed, then matched exactly; a null or blank number returns false without a
    /// query.
    /// </summary>
    public async Task<bool> ExisteAsync(string numFact, CancellationToken ct = default)
    {
        numFact = numFact?.Trim();
        if (string.IsNullOrEmpty(numFact)) return false;

        using var context = _dbContextFactory();
        return await context.Set<FactureEntity>()
            .AsNoTracking()
            .AnyAsync(f => f.NumFact == numFact, ct);
    }

    /// <summary>
    /// Unlike the other methods, numFact is not trimmed here. An unknown invoice gives an empty
    /// list, and lines are sorted by NumEnr.
    /// </summary>
    public async Task<List<LigneFactureEntry>> GetLignesAsync(string numFact, CancellationToken ct = default)
    {
        using var context = _dbContextFactory();

        return await context.Set<DetailFact>()
            .AsNoTracking()
            .Where(d => d.NumFact == numFact)
            .OrderBy(d => d.NumEnr)
            .Select(d => new LigneFactureEntry
            {
                NumEnr = d.NumEnr,
                ProduitNom = d.MedicamentNavigation.NomCom,
                NumLot = d.NumLot,
                Qte = d.Qte,
                Ppa = d.Ppa,
                Mont = d.Mont,
                MontAs = d.MontAs,
                Remboursable = d.Remboursable,
            })
            .ToListAsync(ct);
    }
}
