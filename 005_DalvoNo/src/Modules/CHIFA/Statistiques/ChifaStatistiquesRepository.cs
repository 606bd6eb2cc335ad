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
    /// Each public method creates its own context from this factory and disposes it when it ends,
    /// so calls do not share change tracking or a connection.
    /// </summary>
    private readonly Func<ChifaOfficineContext> _factory;

    public ChifaStatistiquesRepository(Func<ChifaOfficineContext> dbContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>Factures de la période non rejetées.</summary>
    private static IQueryable<Facture> Factures(ChifaOfficineContext ctx, DateTime du, DateTime au) =>
        ctx.Set<Facture>().AsNoTracking()
           .Where(f => f.DateFact >= du && f.DateFact < au
                       && f.Etat != ChifaCodes.FactureRejetee);

    /// <summary>Indicateurs globaux de la période.</summary>
    public async Task<ChifaStatsSummary> GetSummaryAsync(DateTime du, DateTime au, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Grouping on a constant folds every sum and the count into a single query. An empty
        // period returns no group, so agg is null and each total falls back to zero in the result.
        var agg = await Factures(ctx, du, au)
            .GroupBy(f => 1)
            .Select(g => new
            {
                Brut  = g.Sum(f => (decimal?)f.AptsM()) ?? 0m,
                Renv  = g.Sum(f => (decimal?)f.RenvAssureM()) ?? 0m,
                Cnas  = g.Sum(f => (decimal?)f.PriseEnChargeCnasM()) ?? 0m,
                Cm    = g.Sum(f => (decimal?)f.MontCm) ?? 0m,
                Vire  = g.Sum(f => (decimal?)f.NttM()) ?? 0m,
                Nb    = g.Count()
            })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Dossiers vs activités (la page Factures regroupe par dossier :
        // NumEnr unique quand NumSer est vide).
        var dossiers = await Factures(ctx, du, au)
            .GroupBy(f => f.NumSer == null || f.NumSer == ""
                ? "E:" + f.NumEnr
                : (f.NumSer ?? "") + "|" + f.NumEnr)
            .CountAsync(ct).ConfigureAwait(false);

        // Montants : uniquement le bordereau actif de chaque facture.
        var bordereaux = await ctx.Set<Bordereau>().AsNoTracking()
            .Where(b => b.DateFact >= du && b.DateFact < au && b.Etat != ChifaCodes.BordereauEtatDetruit)
            .Select(b => new { b.NumSer, b.NumEnr })
            .ToListAsync(ct).ConfigureAwait(false);

        // Both stay zero unless at least one active batch falls in the period.
        decimal montAssure = 0m, montOrg = 0m;
        // With no active batch in the period, the amounts query is skipped and both organisation
        // and insured totals stay at zero.
        if (bordereaux.Count > 0)
        {
            // Pairs are keyed as NumSer + "|" + NumEnr so that the server-side filter below can
            // match the same concatenation on FactureMontants. Distinct keeps each batch key only
            // once in the IN list.
            var pairs = bordereaux.Select(b => b.NumSer + "|" + b.NumEnr).Distinct().ToArray();
            var mont = await ctx.Set<FactureMontants>().AsNoTracking()
                .Where(m => pairs.Contains(m.NumSer + "|" + m.NumEnr))
                .GroupBy(m => 1)
                .Select(g => new
                {
                    A = g.Sum(m => (decimal?)m.MontLabo ?? 0)
                      + g.Sum(m => (decimal?)m.MontClinique ?? 0)
                      + g.Sum(m => (decimal?)m.MontRadio ?? 0)
                      + g.Sum(m => (decimal?)m.MontHospiC ?? 0)
                      + g.Sum(m => (decimal?)m.MontSoinInf ?? 0)
                      + g.Sum(m => (decimal?)m.MontHonoK ?? 0)
                      + g.Sum(m => (decimal?)m.MontSejH ?? 0),
                    O = g.Sum(m => (decimal?)m.MontLaboOrg ?? 0)
                      + g.Sum(m => (decimal?)m.MontCliniqueOrg ?? 0)
                      + g.Sum(m => (decimal?)m.MontRadioOrg ?? 0)
                      + g.Sum(m => (decimal?)m.MontHospiCOrg ?? 0)
                      + g.Sum(m => (decimal?)m.MontSoinInfOrg ?? 0)
                      + g.Sum(m => (decimal?)m.MontHonoKOrg ?? 0)
                      + g.Sum(m => (decimal?)m.MontSejHOrg ?? 0)
                })
                .FirstOrDefaultAsync(ct).ConfigureAwait(false);
            // A null result from the single-group query leaves both totals at zero.
            if (mont != null) { montAssure = mont.A; montOrg = mont.O; }
        }

        return new ChifaStatsSummary
        {
            Brut = agg?.Brut ?? 0m,
            Renv = agg?.Renv ?? 0m,
            Cnas = agg?.Cnas ?? 0m,
            Cm = agg?.Cm ?? 0m,
            MontantVire = agg?.Vire ?? 0m,
            MontantOrg = montOrg,
            NbFactures = agg?.Nb ?? 0,
            NbDossiers = dossiers,
            NbBordereaux = bordereaux.Count,
            MontantGlobal = (montAssure + montOrg) > 0 ? montAssure + montOrg : (agg?.Brut ?? 0m)
        };
    }

    /// <summary>Évolution mensuelle : nombre et montant virés max(net,0).</summary>
    public async Task<List<MoisStat>> GetMensuelAsync(DateTime du, DateTime au, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Months with no invoice produce no row, so the trend can skip months. Rows come back
        // ordered by year, then month.
        var rows = await Factures(ctx, du, au)
            .GroupBy(f => new { f.DateFact!.Value.Year, f.DateFact.Value.Month })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                Nb = g.Count(),
                Montant = g.Sum(f => (decimal?)f.NttM()) ?? 0m
            })
            .OrderBy(g => g.Year).ThenBy(g => g.Month)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The label uses a two-digit year, so 2024 gives "24" and 2005 gives "05". A month whose
        // net total is negative is shown as 0.
        return rows.Select(r => new MoisStat(
                $"{StatsLabels.MoisCourt(r.Month)} {r.Year % 100:00}", r.Nb, Math.Max(0m, r.Montant)))
            .ToList();
    }

    /// <summary>
    /// Analyse des centres de facturation : répartition des activités par centre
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
                Total = g.Sum(f => (decimal?)f.AptsM()) ?? 0m,
                Cnas = g.Sum(f => (decimal?)f.PriseEnChargeCnasM()) ?? 0m,
                Nb = g.Count()
            })
            .OrderByDescending(g => g.Total)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Null or empty centre codes are left out of the name lookup, so those rows keep a null
        // name.
        var codes = rows.Select(r => r.Code).Where(c => !string.IsNullOrEmpty(c)).ToList();
        var nameMap = new Dictionary<string, string?>();
        if (codes.Count > 0)
        {
            var centres = await ctx.Set<Centre>().AsNoTracking()
                .Where(c => c.Code != null && codes.Contains(c.Code))
                .Select(c => new { c.Code, c.Nom })
                .ToListAsync(ct).ConfigureAwait(false);
            // If two centres share a code, the one read last supplies the name.
            foreach (var c in centres) nameMap[c.Code!] = c.Nom;
        }

        return rows.Select(r => new CentreStat
        {
            Code = r.Code,
            Nom = nameMap.TryGetValue(r.Code, out var n) ? n : null,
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

        var rows = await (from m in ctx.Set<FactureMedicament>().AsNoTracking()
                          join f in Factures(ctx, du, au)
                              on new { m.NumSer, m.NumEnr } equals new { f.NumSer, f.NumEnr }
                          where m.CodTar != null
                          select m)
            .GroupBy(m => m.CodTar!)
            .Select(g => new
            {
                // The medicine total sums NTar as stored, and Nb sums the dispensed quantities,
                // not the number of lines. The lines are ranked by that total.
                Code = g.Key,
                Total = g.Sum(x => x.NTar ?? 0),
                Nb = g.Sum(x => x.QteRem ?? 0)
            })
            .OrderByDescending(g => g.Total)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Nom CHIFA complet (produit + forme + conditionnement) des codes retenus.
        var codes = rows.Select(r => r.Code).ToList();
        var medMeta = await ctx.Set<ChifaMedicament>().AsNoTracking()
            .Where(m => m.Code != null && codes.Contains(m.Code))
            .Select(m => new { m.Code, m.Produit, m.Forme, m.Conditionnement })
            .ToListAsync(ct).ConfigureAwait(false);
        // Codes are matched without regard to case. When several catalogue rows share a code, the
        // first one read supplies the name and form.
        var metaMap = medMeta.GroupBy(m => m.Code!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        return rows.Select(r =>
        {
            // A code that is missing from the catalogue leaves meta null, which leaves Nom and
            // Forme null.
            metaMap.TryGetValue(r.Code, out var meta);
            return new MedicamentStat(r.Code, r.Total, r.Nb, null)
            {
                Nom = meta == null ? null : NomComplet(meta.Produit, null, meta.Forme, meta.Conditionnement),
                Forme = meta?.Forme
            };
        }).ToList();
    }

    /// <summary>Nom + dosage + forme + conditionnement, parties vides ignorées.</summary>
    private static string NomComplet(string? nom, string? dosage, string? forme, string? cond) =>
        string.Join(" ", new[] { nom, dosage, forme, cond }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim()));

    /// <summary>Taux de remboursement de l'assureur (tableau TtxRbsF du web).</summary>
    public async Task<List<TauxStat>> GetTauxAsync(DateTime du, DateTime au,
        CancellationToken ct = default)
    {
        await using var ctx = _factory();

        var rows = await Factures(ctx, du, au)
            .GroupBy(f => f.TxRbt)
            .Select(g => new
            {
                Code = g.Key,
                Total = g.Sum(f => (decimal?)f.AptsM()) ?? 0m,
                Nb = g.Count()
            })
            .OrderByDescending(g => g.Total)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows.Select(r => new TauxStat
        {
            Code = r.Code?.ToString(),
            Label = StatsLabels.TauxLabel(r.Code?.ToString()),
            Total = r.Total,
            Nb = r.Nb
        }).OrderByDescending(r => r.Total).ToList();
    }

    /// <summary>
    /// Répartition des lignes beneficiaires (tableau BenRecF du web) par type :
    /// totaux de prestations (QteRem × NTar) et nombre de lignes distinctes.
    /// </summary>
    public async Task<List<TypeBenefStat>> GetTypesBeneficiairesAsync(DateTime du, DateTime au,
        CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // (cat, type) jointure client factures × beneficiaire.
        var rows = await (from b in ctx.Set<Beneficiaire>().AsNoTracking()
                           join f in Factures(ctx, du, au)
                               on new { b.NumSer, b.NumEnr } equals new { f.NumSer, f.NumEnr }
                           select new { b.Cat, b.Type, b.QteRem, b.NTar, b.CodSoi })
            .GroupBy(b => new { b.Cat, b.Type })
            .Select(g => new
            {
                g.Key.Cat,
                g.Key.Type,
                Total = g.Sum(b => (decimal?)(b.QteRem ?? 0) * (b.NTar ?? 0)) ?? 0m,
                Nb = g.Count()
            })
            .OrderBy(g => g.Cat).ThenBy(g => g.Type)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Ordre natif de la page BenRecF (checkbox « Par type » sans
        // « Type exclu » — le radio de page n'a PAS de filtre de période) :
        // Cat → Type dans l'ordre de l'énumération (NULL Type EN TÊTE de chaque catégorie).
        var catOrder = await ctx.Set<Beneficiaire>().AsNoTracking()
            .Select(b => b.Cat).Distinct().ToListAsync(ct).ConfigureAwait(false);
        string[] typeOrder = ["CSR", "CO1", "CO2", "CSC", "C&R", "PSM"];

        // IndexOf returns -1 for a category that is not in catOrder, so such rows sort before
        // every known category; catOrder is read over the whole table, not just the period, as the
        // comment above says.
        int catIdx(string? c) => catOrder.IndexOf(c);
        // A null Type, or any type outside typeOrder, also gets -1 and sorts first within its
        // category. For example, null, then "CSR" at 0, then "PSM" at 5.
        return rows.OrderBy(b => catIdx(b.Cat))
                   .ThenBy(b => Array.IndexOf(typeOrder, b.Type))
            .Select(r => new TypeBenefStat
            {
                Categorie = StatsLabels.CategorieLabel(r.Cat),
                Type = r.Type ?? "",
                Groupe = StatsLabels.TypeGroupe(r.Type),
                Total = r.Total,
                Nb = r.Nb
            })
            .ToList();
    }

    /// <summary>
    /// Répartition des bordereaux par état — requête STB0095 du web :
    /// compte + montant net viré (BrdApt, somme brute sinon), tous états.
    /// </summary>
    public async Task<List<BordereauEtatStat>> GetBordereauxAsync(DateTime du, DateTime au,
        CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Unlike the summary, this query counts batches in every state, destroyed ones included.
        // The amount taken is BrdApt, then BrdBrt, then 0.
        var rows = await ctx.Set<Bordereau>().AsNoTracking()
            .Where(b => b.DateFact >= du && b.DateFact < au)
            .GroupBy(b => b.Etat)
            .Select(g => new
            {
                Etat = g.Key,
                Nb = g.Count(),
                Vire = g.Sum(b => (decimal?)(b.BrdApt != null ? b.BrdApt : (b.BrdBrt != null ? b.BrdBrt : 0))) ?? 0m
            })
            .OrderByDescending(g => g.Nb)
            .ToListAsync(ct).ConfigureAwait(false);

        return rows.Select(b => new BordereauEtatStat
        {
            Etat = b.Etat,
            Badge = ChifaCodes.EtatBordereauBadge(b.Etat),
            Nb = b.Nb,
            MontantVire = b.Vire
        }).OrderByDescending(b => b.Nb).ToList();
    }

    /// <summary>Top prescripteurs par CRE du medecin (CreMed).</summary>
    public async Task<List<PrescripteurStat>> GetTopPrescripteursAsync(DateTime du, DateTime au,
        int take = 15, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        // Invoices with no CreMed are left out before grouping, so they never use up one of the
        // take slots.
        var rows = await Factures(ctx, du, au)
            .Where(f => f.CreMed != null && f.CreMed != "")
            .GroupBy(f => f.CreMed)
            .Select(g => new
            {
                Cre = g.Key,
                Nb = g.Count(),
                Montant = g.Sum(f => (decimal?)f.NttM()) ?? 0m
            })
            .OrderByDescending(g => g.Montant)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Only the CRE code is known here, so the display name is built from it.
        return rows.Select(r => new PrescripteurStat
        {
            Cre = r.Cre ?? "",
            Nom = $"CRE {r.Cre}",
            Nb = r.Nb,
            Montant = r.Montant
        }).ToList();
    }

    /// <summary>Top clients (assurés) agrégés par NumAssure avec nom repris des factures.</summary>
    public async Task<List<ClientStat>> GetTopClientsAsync(DateTime du, DateTime au,
        int take = 15, CancellationToken ct = default)
    {
        await using var ctx = _factory();

        var factures = Factures(ctx, du, au);

        // Invoices with a null or empty insured number are dropped before ranking.
        var rows = await factures
            .Where(f => f.NumAssure != null && f.NumAssure != "")
            .GroupBy(f => f.NumAssure)
            .Select(g => new
            {
                Num = g.Key,
                Nb = g.Count(),
                Montant = g.Sum(f => (decimal?)f.NttM()) ?? 0m
            })
            .OrderByDescending(g => g.Montant)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var nums = rows.Where(r => r.Num != null).Select(r => r.Num!).ToList();
        var noms = new Dictionary<string, string>();
        if (nums.Count > 0)
        {
            // Nom de l'assuré lui-même (rang vide ou nul), sinon premier bénéficiaire.
            var ownNames = await factures
                .Where(f => f.NumAssure != null && nums.Contains(f.NumAssure))
                .Select(f => new { f.NumAssure, f.Nom, f.Prenom, f.RangAd })
                .ToListAsync(ct).ConfigureAwait(false);
            foreach (var g in ownNames.Where(x => x.NumAssure != null).GroupBy(x => x.NumAssure!))
            {
                // A rank that is null, blank or made only of zeros ("", "0", "00") marks the
                // insured person; "01" trims to "1" and counts as a beneficiary. If no row has
                // such a rank, the first row read is used.
                var own = g.FirstOrDefault(x => string.IsNullOrEmpty((x.RangAd ?? "").Trim().TrimStart('0')))
                          ?? g.First();
                noms[g.Key] = ((own.Nom ?? "").Trim() + " " + (own.Prenom ?? "").Trim()).Trim();
            }
        }

        // When no name is found, or the name built from it is empty, the label falls back to
        // "Assuré " followed by the number.
        return rows.Select(r => new ClientStat
        {
            NumAssure = r.Num ?? "",
            Nom = noms.TryGetValue(r.Num!, out var n) && !string.IsNullOrEmpty(n)
                  ? n : $"Assuré {r.Num}",
            Nb = r.Nb,
            Montant = r.Montant
        }).ToList();
    }
}
