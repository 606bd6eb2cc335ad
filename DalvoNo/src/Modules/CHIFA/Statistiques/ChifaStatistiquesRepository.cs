/*
 * Computes CHIFA statistics for a date range from the pharmacy database: one summary of totals,
 * then separate breakdowns by month, centre, medicine, rate, beneficiary type, medical control,
 * slip state, prescriber and insured person. Every public method gets a fresh context from the
 * injected factory and disposes of it on return, so calls share no state and can run in any order.
 * Eight of the eleven public methods start from the private Factures filter, so they use the same
 * half-open window [du, au) and the same state exclusion. The medical-control and slip methods
 * apply their own date filters instead.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Statistiques;

/// <summary>
/// Agrégats CHIFA sur la base officine courante :
/// tableau de bord, évolutions et analyses des factures par période.
/// </summary>
public class ChifaStatistiquesRepository
{
    /// <summary>
    /// Called once per public method call. The context it returns belongs to that call only.
    /// </summary>
    private readonly Func<ChifaOfficineContext> _factory;

    public ChifaStatistiquesRepository(Func<ChifaOfficineContext> dbContextFactory)
    {
        // A null factory fails here at construction rather than later at the first query.
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>Factures de la période non rejetées.</summary>
    private static IQueryable<Facture> Factures(ChifaOfficineContext ctx, DateTime du, DateTime au) =>
        ctx.Factures.AsNoTracking()
           .Where(f => f.DateFact >= du && f.DateFact < au && f.Etat != 'R');

    /// <summary>Indicateurs globaux de la période.</summary>
    public async Task<ChifaStatsSummary> GetSummaryAsync(DateTime du, DateTime au, CancellationToken ct = default)
    {
        // The context stays open until the method returns, so all the queries below can reuse it.
        await using var ctx = _factory();

        // Grouping on a constant puts every filtered invoice in one group, so all sums and the
        // count come back in a single query. With no invoices there is no group, FirstOrDefault
        // yields null, and the agg?. fallbacks below produce zeros. Through Factures the window is
        // half-open: with du at the first day of a month and au at the first day of the next,
        // exactly that month is covered, and an invoice dated exactly at au falls into the next
        // period.
        var agg = await Factures(ctx, du, au)
            .GroupBy(f => 1)
            .Select(g => new
            {
                Total = g.Sum(f => f.MontFact) ?? 0m,
                Cnas  = g.Sum(f => f.MontOff) ?? 0m,
                Off   = g.Sum(f => f.MontAs) ?? 0m,
                Mut   = g.Sum(f => f.MontMut) ?? 0m,
                Maj   = g.Sum(f => f.MontMaj) ?? 0m,
                Nb    = g.Count()
            })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Counts distinct (NumAssure, RangAd) pairs. An insured person with five invoices counts
        // once, and an insured person plus two dependants who each have an invoice count as three.
        var benefs = await Factures(ctx, du, au)
            .Select(f => new { f.NumAssure, f.RangAd }).Distinct()
            .CountAsync(ct).ConfigureAwait(false);

        // A line is counted only if its invoice passes the same Factures filter. The constant-key
        // grouping gives null when there are no lines, and that null is handled when the result is
        // built.
        var lignes = await ctx.DetailFacts.AsNoTracking()
            .Where(l => Factures(ctx, du, au).Any(f => f.NumFact == l.NumFact))
            .GroupBy(l => 1)
            .Select(g => new { Nb = g.Count(), Qte = g.Sum(l => l.Qte) })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // Bordereaux virés dont la clôture tombe dans la période.
        var vires = ctx.Bordereaus.AsNoTracking()
            .Where(b => b.Etat == 'V' && b.DateCloture >= du && b.DateCloture < au);
        // The vires query is deferred and runs twice, once for this sum and once for the count. It
        // filters on the closing date, not on invoice dates, so this amount need not match the
        // invoices summarised above.
        var vire = await vires.SumAsync(b => b.MontVir, ct).ConfigureAwait(false) ?? 0m;
        var nbBord = await vires.CountAsync(ct).ConfigureAwait(false);

        // Réglé : part CNAS + majoration des factures de la période dont le bordereau est viré.
        var recouvre = await Factures(ctx, du, au)
            .Where(f => f.NumBordNavigation != null && f.NumBordNavigation.Etat == 'V')
            .SumAsync(f => (f.MontOff ?? 0m) + (f.MontMaj ?? 0m), ct).ConfigureAwait(false);

        // DuCaisse adds the two column totals from agg. Recouvre covers only the invoices whose
        // slip is in state 'V', so with non-negative amounts Recouvre can never exceed DuCaisse.
        return new ChifaStatsSummary
        {
            TotalFacture = agg?.Total ?? 0m,
            PartCnas = agg?.Cnas ?? 0m,
            PartOfficine = agg?.Off ?? 0m,
            PartMutuelle = agg?.Mut ?? 0m,
            MontantMajoration = agg?.Maj ?? 0m,
            NbFactures = agg?.Nb ?? 0,
            NbBeneficiaires = benefs,
            NbLignes = lignes?.Nb ?? 0,
            QteDispensee = lignes?.Qte ?? 0m,
            MontantVire = vire,
            NbBordereaux = nbBord,
            DuCaisse = (agg?.Cnas ?? 0m) + (agg?.Maj ?? 0m),
            Recouvre = recouvre
        };
    }

    /// <summary>Évolution mensuelle : nombre, total et part CNAS.</summary>
    public async Task<List<MoisStat>> GetMensuelAsync(DateTime du, DateTime au, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Invoices with a null DateFact are already removed by the range filter, so .Value is only
        // used on dated rows. A month with no invoices gets no row, and callers see a gap rather
        // than a zero.
        var rows = await Factures(ctx, du, au)
            .GroupBy(f => new { f.DateFact!.Value.Year, f.DateFact.Value.Month })
            .Select(g => new MoisStat
            {
                Annee = g.Key.Year,
                Mois = g.Key.Month,
                Nb = g.Count(),
                Total = g.Sum(f => f.MontFact) ?? 0m,
                Cnas = g.Sum(f => f.MontOff) ?? 0m
            })
            .OrderBy(g => g.Annee).ThenBy(g => g.Mois)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// Analyse des centres de facturation : répartition des factures par centre
    /// sur la période (totaux + Cnas) et nom du centre.
    /// </summary>
    public async Task<List<CentreStat>> GetCentresAsync(DateTime du, DateTime au,
        int take = 15, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Agrège d'abord par centre, puis résout les noms des centres en mémoire.
        var rows = await Factures(ctx, du, au)
            .GroupBy(f => f.CodeCentre)
            .Select(g => new
            {
                Code = g.Key,
                Total = g.Sum(f => f.MontFact) ?? 0m,
                Cnas = g.Sum(f => f.MontOff) ?? 0m,
                Nb = g.Count()
            })
            .OrderByDescending(g => g.Total)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Take was applied in the database after sorting by total, so names are looked up only for
        // the centres that were kept. A null CodeCentre stays as its own group here.
        var codes = rows.Select(r => r.Code).ToList();
        // codes.Contains becomes an IN list. ToDictionaryAsync throws if two Centres rows share a
        // code.
        var nameMap = await ctx.Centres.AsNoTracking()
            .Where(c => codes.Contains(c.CodeCentre))
            .ToDictionaryAsync(c => c.CodeCentre, c => c.Nom, ct).ConfigureAwait(false);

        // The total-descending order of rows is kept. Nom stays null when the code is null or not
        // found in Centres.
        return rows.Select(r => new CentreStat
        {
            Code = r.Code,
            Nom = r.Code != null && nameMap.TryGetValue(r.Code, out var n) ? n : null,
            Total = r.Total,
            Cnas = r.Cnas,
            Nb = r.Nb
        }).ToList();
    }

    /// <summary>
    /// Médicaments les plus facturés sur la période (lignes des factures non
    /// rejetées), avec leur nom CHIFA complet.
    /// </summary>
    public async Task<List<MedicamentStat>> GetTopMedicamentsAsync(DateTime du, DateTime au,
        int take = 20, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // The inner join keeps only lines whose invoice passes Factures. The lines are grouped by
        // NumEnr and ranked by summed Mont.
        var rows = await (from l in ctx.DetailFacts.AsNoTracking()
                          join f in Factures(ctx, du, au) on l.NumFact equals f.NumFact
                          select l)
            .GroupBy(l => l.NumEnr)
            .Select(g => new
            {
                Code = g.Key,
                Montant = g.Sum(x => x.Mont),
                Qte = g.Sum(x => x.Qte),
                Nb = g.Count()
            })
            .OrderByDescending(g => g.Montant)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Nom CHIFA complet (produit + dosage + forme + conditionnement) des codes retenus.
        var codes = rows.Select(r => r.Code).ToList();
        // Only the needed columns are fetched, and the form label is read through the Forme
        // navigation. A NumEnr that appears twice in Medicaments makes ToDictionaryAsync throw.
        var metaMap = await ctx.Medicaments.AsNoTracking()
            .Where(m => codes.Contains(m.NumEnr))
            .Select(m => new { m.NumEnr, m.NomCom, m.NomDci, m.Dosage, Forme = m.Forme.Libelle, m.Conditionnement })
            .ToDictionaryAsync(m => m.NumEnr, ct).ConfigureAwait(false);

        // Rang is the position in the amount-descending list, so 1 is the highest amount.
        return rows.Select((r, i) =>
        {
            // A code that is missing from the catalogue leaves Nom and Dci null.
            metaMap.TryGetValue(r.Code, out var meta);
            // NomComplet joins the trimmed, non-blank parts with single spaces. For example, name
            // "A", dosage " 10 mg ", form null and packaging "B/30" give "A 10 mg B/30".
            return new MedicamentStat
            {
                Rang = i + 1,
                NumEnr = r.Code,
                Nom = meta == null ? null : NomComplet(meta.NomCom, meta.Dosage, meta.Forme, meta.Conditionnement),
                Dci = meta?.NomDci,
                Montant = r.Montant,
                Qte = r.Qte,
                NbLignes = r.Nb
            };
        }).ToList();
    }

    /// <summary>Nom + dosage + forme + conditionnement, parties vides ignorées.</summary>
    private static string NomComplet(string? nom, string? dosage, string? forme, string? cond) =>
        string.Join(" ", new[] { nom, dosage, forme, cond }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim()));

    /// <summary>Taux de remboursement des factures.</summary>
    public async Task<List<TauxStat>> GetTauxAsync(DateTime du, DateTime au,
        CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Groups on the raw Taux value. Invoices with a null rate form one group, whose Code comes
        // out null.
        var rows = await Factures(ctx, du, au)
            .GroupBy(f => f.Taux)
            .Select(g => new
            {
                Code = g.Key,
                Total = g.Sum(f => f.MontFact) ?? 0m,
                Nb = g.Count()
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Labels are added and the list is sorted by total in memory, after the grouped rows have
        // been loaded.
        return rows.Select(r => new TauxStat
        {
            Code = r.Code?.ToString(),
            Label = StatsLabels.TauxLabel(r.Code?.ToString()),
            Total = r.Total,
            Nb = r.Nb
        }).OrderByDescending(r => r.Total).ToList();
    }

    /// <summary>
    /// Répartition par type de bénéficiaire (rang d'ayant droit) : bénéficiaires
    /// distincts, factures et montant.
    /// </summary>
    public async Task<List<TypeBenefStat>> GetTypesBeneficiairesAsync(DateTime du, DateTime au,
        CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Loads one row per invoice into memory, because grouping by StatsLabels.RangCategory
        // happens in C# after ToListAsync. The cost therefore grows with the number of invoices in
        // the period.
        var rows = await Factures(ctx, du, au)
            .Select(f => new { f.NumAssure, f.RangAd, f.MontFact })
            .ToListAsync(ct).ConfigureAwait(false);

        // Array.IndexOf returns -1 for a category missing from this list, so such a group sorts
        // before "Assuré".
        string[] ordre = ["Assuré", "Conjoint", "Enfant", "Parent", "Autre"];
        // Nb counts distinct (NumAssure, RangAd) pairs within the category, while NbFactures
        // counts every invoice in it.
        return rows.GroupBy(r => StatsLabels.RangCategory(r.RangAd))
            .OrderBy(g => Array.IndexOf(ordre, g.Key))
            .Select(g => new TypeBenefStat
            {
                Type = g.Key,
                Badge = StatsLabels.TypeBenefBadge(g.Key),
                Nb = g.Select(r => (r.NumAssure, r.RangAd)).Distinct().Count(),
                NbFactures = g.Count(),
                Montant = g.Sum(r => r.MontFact ?? 0m)
            })
            .ToList();
    }

    /// <summary>Contrôle médical : factures CM de la période et quantités accordées / rejetées.</summary>
    public async Task<CmStat> GetControleMedicalAsync(DateTime du, DateTime au, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // FactureCms rows are not filtered by state. This query is deferred and runs three times:
        // in the lines subquery, the count and the sum.
        var factures = ctx.FactureCms.AsNoTracking().Where(f => f.DateFact >= du && f.DateFact < au);
        var lignes = await ctx.DetailFactCms.AsNoTracking()
            .Where(l => factures.Any(f => f.NumFact == l.NumFact))
            .Select(l => new { l.Qte, l.QteAccord, l.QteRej })
            .ToListAsync(ct).ConfigureAwait(false);

        // A null QteRej compares as false, so lines with no rejected quantity, or a zero quantity,
        // are not counted in NbLignesRejetees.
        return new CmStat
        {
            NbFactures = await factures.CountAsync(ct).ConfigureAwait(false),
            Montant = await factures.SumAsync(f => f.MontFact, ct).ConfigureAwait(false) ?? 0m,
            QteTotal = lignes.Sum(l => l.Qte),
            QteAccord = lignes.Sum(l => l.QteAccord ?? 0m),
            QteRej = lignes.Sum(l => l.QteRej ?? 0m),
            NbLignesRejetees = lignes.Count(l => l.QteRej > 0)
        };
    }

    /// <summary>Motifs de rejet du contrôle médical les plus fréquents.</summary>
    public async Task<List<MotifRejetStat>> GetMotifsRejetAsync(DateTime du, DateTime au,
        int take = 8, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Only null and empty motifs are excluded, so a motif made of spaces is still grouped.
        // Motifs with equal Nb have no secondary order, so which of them make the take cut is not
        // fixed.
        return await ctx.FactureCms.AsNoTracking()
            .Where(f => f.DateFact >= du && f.DateFact < au && f.MotifCm != null && f.MotifCm != "")
            .GroupBy(f => f.MotifCm)
            .Select(g => new MotifRejetStat { Motif = g.Key, Nb = g.Count() })
            .OrderByDescending(m => m.Nb)
            .Take(take)
            .ToListAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Répartition des bordereaux ouverts sur la période par état :
    /// compte + montant viré, tous états.
    /// </summary>
    public async Task<List<BordereauEtatStat>> GetBordereauxAsync(DateTime du, DateTime au,
        CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Slips are selected by opening date and include all states. The summary instead uses
        // closing date and state 'V' only, so the totals from the two methods can differ.
        var rows = await ctx.Bordereaus.AsNoTracking()
            .Where(b => b.DateOuverture >= du && b.DateOuverture < au)
            .GroupBy(b => b.Etat)
            .Select(g => new
            {
                Etat = g.Key,
                Nb = g.Count(),
                Vire = g.Sum(b => b.MontVir) ?? 0m
            })
            .ToListAsync(ct).ConfigureAwait(false);

        // The badge is resolved per state in memory, and the result is sorted by slip count.
        return rows.Select(b => new BordereauEtatStat
        {
            Etat = b.Etat,
            Badge = ChifaCodes.EtatBordereauBadge(b.Etat),
            Nb = b.Nb,
            MontantVire = b.Vire
        }).OrderByDescending(b => b.Nb).ToList();
    }

    /// <summary>Top prescripteurs (médecin sur la feuille de soins).</summary>
    public async Task<List<PrescripteurStat>> GetTopPrescripteursAsync(DateTime du, DateTime au,
        int take = 15, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Invoices with no prescriber are left out before grouping, so they never use up one of
        // the take slots.
        var rows = await Factures(ctx, du, au)
            .Where(f => f.Prescripteur != null && f.Prescripteur != "")
            .GroupBy(f => f.Prescripteur)
            .Select(g => new
            {
                Nom = g.Key,
                Nb = g.Count(),
                Montant = g.Sum(f => f.MontFact) ?? 0m
            })
            .OrderByDescending(g => g.Montant)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Rang follows the amount-descending order. Names are grouped by exact string, so two
        // spellings of the same prescriber appear as separate entries.
        return rows.Select((r, i) => new PrescripteurStat
        {
            Rang = i + 1,
            Nom = r.Nom,
            Nb = r.Nb,
            Montant = r.Montant
        }).ToList();
    }

    /// <summary>Top clients (assurés) agrégés par NumAssure avec nom repris des bénéficiaires.</summary>
    public async Task<List<ClientStat>> GetTopClientsAsync(DateTime du, DateTime au,
        int take = 15, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // NbBenef counts the distinct RangAd values seen under this NumAssure in the period.
        var rows = await Factures(ctx, du, au)
            .Where(f => f.NumAssure != null && f.NumAssure != "")
            .GroupBy(f => f.NumAssure)
            .Select(g => new
            {
                Num = g.Key,
                NbBenef = g.Select(f => f.RangAd).Distinct().Count(),
                Nb = g.Count(),
                Montant = g.Sum(f => f.MontFact) ?? 0m
            })
            .OrderByDescending(g => g.Montant)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var nums = rows.Select(r => r.Num).ToList();
        var noms = new Dictionary<string, string>();
        // When no insured person qualified, the beneficiary lookup is skipped entirely.
        if (nums.Count > 0)
        {
            // Nom de l'assuré lui-même (rang vide ou nul), sinon premier bénéficiaire.
            var ownNames = await ctx.Beneficiaires.AsNoTracking()
                .Where(b => nums.Contains(b.NumAssure))
                .Select(b => new { b.NumAssure, b.Nom, b.Prenom, b.RangAd })
                .ToListAsync(ct).ConfigureAwait(false);
            foreach (var g in ownNames.GroupBy(x => x.NumAssure))
            {
                // RangAd values of null, "", "0" or " 00 " all reduce to empty and mark the
                // insured person. "01" reduces to "1" and is treated as a dependant. Without such
                // a row, g.First() is used, and the query sets no order for that fallback.
                var own = g.FirstOrDefault(x => string.IsNullOrEmpty((x.RangAd ?? "").Trim().TrimStart('0')))
                          ?? g.First();
                // For example, Nom " X " with a null Prenom gives "X", because the trailing space
                // is trimmed.
                noms[g.Key] = ((own.Nom ?? "").Trim() + " " + (own.Prenom ?? "").Trim()).Trim();
            }
        }

        // When no name was found, or the name built is empty, the label falls back to "Assuré "
        // followed by the number.
        return rows.Select((r, i) => new ClientStat
        {
            Rang = i + 1,
            NumAssure = r.Num,
            Nom = noms.TryGetValue(r.Num, out var n) && !string.IsNullOrEmpty(n)
                  ? n : $"Assuré {r.Num}",
            NbBeneficiaires = r.NbBenef,
            Nb = r.Nb,
            Montant = r.Montant
        }).ToList();
    }
}
