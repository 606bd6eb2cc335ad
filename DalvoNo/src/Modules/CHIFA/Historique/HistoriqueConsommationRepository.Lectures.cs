/*
 * Read queries over the CHIFA database for one insured person, identified by NSS and optionally by
 * beneficiary rank. FacturesAssure builds the invoice filter that the other methods reuse.
 * GetParNssAsync turns invoices and their lines into history entries, and
 * GetBandelettesGlycemieAsync totals glucose-strip deliveries. The private loaders return lookups
 * keyed by DCI code or registration number. Each method except ChargerProduitsAsync opens its own
 * context from _dbContextFactory, reads without tracking, and does the grouping and formatting in
 * memory after a single query.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Historique;

public partial class HistoriqueConsommationRepository
{
    /// <summary>Factures de l'assuré (NSS), restreintes au rang s'il est fourni (vide = tous les bénéficiaires).</summary>
    private static IQueryable<Facture> FacturesAssure(ChifaOfficineContext ctx, string nss, string? rang)
    {
        // Matches the stored number either as it is or trimmed, so column values padded with
        // spaces still match the trimmed NSS that callers pass.
        var factures = ctx.Set<Facture>().AsNoTracking()
            .Where(f => f.NumAssure == nss || f.NumAssure!.Trim() == nss);
        // A null or empty rank keeps every beneficiary under the NSS.
        if (!string.IsNullOrEmpty(rang))
            factures = factures.Where(f => f.RangAd == rang || f.RangAd!.Trim() == rang);
        return factures;
    }

    /// <summary>
    /// Factures CHIFA de l'assuré (les <paramref name="max"/> plus récentes), filtrées sur le rang
    /// s'il est fourni, avec leurs lignes, du plus récent au plus ancien.
    /// </summary>
    public async Task<List<HistoriqueVenteEntry>> GetParNssAsync(
        string nss, string? rang, int max, CancellationToken ct = default)
    {
        // Trimming before the check means a whitespace-only NSS returns an empty list without
        // opening a context.
        nss = nss?.Trim();
        if (string.IsNullOrEmpty(nss))
            return [];
        rang = rang?.Trim();

        // The context is disposed when the method returns. ToListAsync materialises every row
        // before that happens.
        using var ctx = _dbContextFactory();
        var factures = FacturesAssure(ctx, nss, rang);

        // Newest invoices come first and are capped at max. Beneficiary name, operator name
        // (looked up by IdUser) and the lines, with their medicament and form, are all projected
        // in this one query.
        var brutes = await factures
            .OrderByDescending(f => f.DateFact)
            .Take(max)
            .Select(f => new
            {
                f.NumFact, f.DateFact, f.DateSoin, f.Etat, f.RangAd, f.Prescripteur, f.CodeSp,
                f.MontFact, f.MontOff, f.MontAs,
                Nom = f.Beneficiaire != null ? f.Beneficiaire.Nom : null,
                Prenom = f.Beneficiaire != null ? f.Beneficiaire.Prenom : null,
                Operateur = ctx.Set<Utilisateur>().Where(u => u.IdUser == f.IdUser).Select(u => u.NomUtilisateur).FirstOrDefault(),
                Lignes = f.DetailFacts.Select(d => new
                {
                    d.NumEnr, d.NumLot, d.Qte, d.Ppa, d.Mont, d.MontAs, d.DureeTrait, d.Posologie, d.Remboursable,
                    d.MedicamentNavigation.NomCom, d.MedicamentNavigation.NomDci, d.MedicamentNavigation.Dosage,
                    d.MedicamentNavigation.Unite, d.MedicamentNavigation.Conditionnement,
                    Forme = d.MedicamentNavigation.Forme.Libelle
                }).ToList()
            })
            .ToListAsync(ct);

        // The specialty lookup is used only when the invoice has no prescriber text. It then maps
        // the trimmed CodeSp to a name, or gives null if the code is unknown.
        var specialites = await GetSpecialitesAsync(ct);
        // A null DateFact becomes default(DateTime). Only lines with Remboursable == false count
        // as non-reimbursed, so a null flag counts as reimbursed. For example, a line with Mont
        // 1200 and MontAs 240 gets PartCnas 960. The same line flagged non-reimbursable gets
        // PartCnas 0 and PartNonRemboursee 1200. The (int) cast truncates the treatment length, so
        // 7.5 becomes 7. When no designation can be built, the product name falls back to the CNAS
        // code.
        return brutes.Select(f => new HistoriqueVenteEntry
        {
            Cle = "fact:" + f.NumFact,
            NumeroFacture = f.NumFact,
            Date = f.DateFact ?? default,
            DateSoin = f.DateSoin?.ToDateTime(TimeOnly.MinValue),
            Etat = f.Etat,
            Beneficiaire = $"{f.Nom} {f.Prenom}".Trim(),
            Rang = f.RangAd?.Trim(),
            Prescripteur = !string.IsNullOrWhiteSpace(f.Prescripteur)
                ? f.Prescripteur.Trim()
                : f.CodeSp != null && specialites.TryGetValue(f.CodeSp.Trim(), out var sp) ? sp : null,
            Operateur = f.Operateur?.Trim(),
            TotalSortie = f.MontFact ?? 0m,
            PartCnas = f.MontOff ?? 0m,
            PartClient = f.MontAs ?? 0m,
            PartNonRemboursee = f.Lignes.Where(l => l.Remboursable == false).Sum(l => l.Mont),
            Lignes = f.Lignes.Select(l => new HistoriqueLigneEntry
            {
                CleProduit = l.NumEnr.Trim(),
                CodeCnas = l.NumEnr.Trim(),
                Produit = ComposerDesignation(l.NomCom, l.Dosage, l.Unite, l.Forme, l.Conditionnement) ?? "Code CNAS " + l.NumEnr.Trim(),
                Dci = l.NomDci,
                Lot = l.NumLot,
                Qte = l.Qte,
                PrixUnitaire = l.Ppa,
                Total = l.Mont,
                PartClient = l.MontAs ?? 0m,
                PartCnas = l.Remboursable == false ? 0m : l.Mont - (l.MontAs ?? 0m),
                PartNonRemboursee = l.Remboursable == false ? l.Mont : 0m,
                Rembourse = l.Remboursable != false,
                Duree = (int)(l.DureeTrait ?? 0m),
                Posologie = ComposerPosologie(l.Posologie),
                DateDelivrance = f.DateFact,
            }).OrderBy(l => l.Produit).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Bandelettes de glycémie délivrées à l'assuré (rang facultatif), cumulées par produit, la
    /// plus récemment délivrée d'abord.
    /// </summary>
    public async Task<List<BandeletteEntry>> GetBandelettesGlycemieAsync(
        string nss, string? rang, CancellationToken ct = default)
    {
        // An empty or whitespace NSS returns an empty list before any database access.
        nss = nss?.Trim();
        if (string.IsNullOrEmpty(nss))
            return [];
        rang = rang?.Trim();

        using var ctx = _dbContextFactory();
        // Invoices without a date are excluded, which is why DateFact!.Value further down never
        // meets a null.
        var factures = FacturesAssure(ctx, nss, rang).Where(f => f.DateFact != null);

        // Every line of the person's invoices is loaded. Strip detection runs afterwards in
        // memory, on commercial name and DCI.
        var lignes = await factures
            .SelectMany(f => f.DetailFacts.Select(d => new
            {
                f.DateFact, d.Qte, d.MedicamentNavigation.NomCom, d.MedicamentNavigation.NomDci
            }))
            .ToListAsync(ct);

        // Lines are grouped by trimmed commercial name, ignoring case. Blank names share the empty
        // key, which is shown as a generic label with TypeConnu false. For example, two deliveries
        // of 50 and 100 strips of one product give QteTotale 150 and NbDelivrances 2.
        return lignes
            .Where(l => EstBandeletteGlycemie(l.NomCom, l.NomDci))
            .GroupBy(l => string.IsNullOrWhiteSpace(l.NomCom) ? string.Empty : l.NomCom.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new BandeletteEntry
            {
                Type = g.Key.Length > 0 ? g.Key : "Bandelette glycémie",
                TypeConnu = g.Key.Length > 0,
                QteTotale = g.Sum(l => l.Qte),
                NbDelivrances = g.Count(),
                DerniereDelivrance = g.Max(l => l.DateFact!.Value),
            })
            .OrderByDescending(b => b.DerniereDelivrance)
            .ToList();
    }

    /// <summary>
    /// Par code DCI : produit délivré en dernier à l'assuré, date de cette délivrance et nombre de
    /// délivrances, lus dans ses factures CHIFA (rang facultatif).
    /// </summary>
    private async Task<Dictionary<string, (string? Produit, DateTime? Derniere, int Nb)>> ChargerDerniersServisAsync(
        List<string> codesDci, string nss, string? rang, CancellationToken ct)
    {
        // Keys ignore case, so a lookup by DCI code does not depend on its casing.
        var resultat = new Dictionary<string, (string?, DateTime?, int)>(StringComparer.OrdinalIgnoreCase);
        nss = nss?.Trim();
        // With no codes or a blank NSS, the empty dictionary is returned before any context is
        // opened.
        if (codesDci.Count == 0 || string.IsNullOrEmpty(nss))
            return resultat;
        rang = rang?.Trim();

        // Any failure, including cancellation, leaves the dictionary empty instead of propagating.
        try
        {
            using var ctx = _dbContextFactory();
            var factures = FacturesAssure(ctx, nss, rang);

            // Only lines whose medicament DCI is in the requested list are kept, and the filter
            // runs in the query.
            var lignes = await factures
                .SelectMany(f => f.DetailFacts
                    .Where(d => codesDci.Contains(d.MedicamentNavigation.CodeDci))
                    .Select(d => new { d.MedicamentNavigation.CodeDci, d.MedicamentNavigation.NomCom, f.DateFact }))
                .ToListAsync(ct);

            // Keys are trimmed codes. Within a group, descending order by DateFact puts null dates
            // last. For example, deliveries on day 3 and day 10 give the day-10 product and date,
            // with a count of 2.
            foreach (var g in lignes.GroupBy(l => l.CodeDci.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                var derniere = g.OrderByDescending(l => l.DateFact).First();
                resultat[g.Key] = (derniere.NomCom?.Trim(), derniere.DateFact, g.Count());
            }
        }
        catch
        {
            // Base CHIFA indisponible : aucun produit servi connu.
        }
        return resultat;
    }

    /// <summary>
    /// Par code DCI : présentation de référence du catalogue CHIFA (le princeps s'il existe,
    /// sinon la première présentation par nom).
    /// </summary>
    private async Task<Dictionary<string, string>> ChargerPresentationsReferenceAsync(
        List<string> codesDci, CancellationToken ct)
    {
        // Keys ignore case, like the other DCI lookup.
        var resultat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (codesDci.Count == 0)
            return resultat;

        // Any failure leaves the dictionary empty instead of propagating.
        try
        {
            using var ctx = _dbContextFactory();
            // Rows with a null CodeDci are excluded here, which is why the later Trim always has a
            // value.
            var meds = await ctx.Set<Medicament>().AsNoTracking()
                .Where(m => m.CodeDci != null && codesDci.Contains(m.CodeDci))
                .Select(m => new { m.CodeDci, m.Generic, m.NomCom, m.Dosage, m.Unite, Forme = m.Forme.Libelle, m.Conditionnement })
                .ToListAsync(ct);

            foreach (var g in meds.GroupBy(m => m.CodeDci.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                // Descending order on Generic == 'P' puts those rows first, then ties sort by
                // commercial name. Only this chosen row is used: if it yields no designation, the
                // DCI gets no entry and no other row is tried.
                var m = g.OrderByDescending(x => x.Generic == 'P').ThenBy(x => x.NomCom).First();
                var designation = ComposerDesignation(m.NomCom, m.Dosage, m.Unite, m.Forme, m.Conditionnement);
                if (designation != null)
                    resultat[g.Key] = designation;
            }
        }
        catch
        {
            // Catalogue indisponible : pas de présentation de référence.
        }
        return resultat;
    }

    /// <summary>Désignation composée et DCI des médicaments du catalogue CHIFA, par numéro d'enregistrement.</summary>
    private static async Task<Dictionary<string, (string Designation, string Dci)>> ChargerProduitsAsync(
        ChifaOfficineContext ctx, List<string> codes, CancellationToken ct)
    {
        // Unlike the other loaders, this one uses a context owned by the caller, and any exception
        // reaches the caller.
        var meds = await ctx.Set<Medicament>().AsNoTracking()
            .Where(m => codes.Contains(m.NumEnr))
            .Select(m => new { m.NumEnr, m.NomCom, m.Dosage, m.Unite, Forme = m.Forme.Libelle, m.Conditionnement, m.NomDci })
            .ToListAsync(ct);

        // Keys are NumEnr as stored, untrimmed, compared without case. A duplicate number keeps
        // its last row. Either tuple element can be null, because the ! operators do no check at
        // run time.
        var resultat = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in meds)
            resultat[m.NumEnr] = (ComposerDesignation(m.NomCom, m.Dosage, m.Unite, m.Forme, m.Conditionnement)!, m.NomDci?.Trim()!);
        return resultat;
    }
}
