using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.Comptabilite;

public class ComptabiliteRepository
{
    private readonly Func<AppDbContext> _factory;
    public ComptabiliteRepository(Func<AppDbContext> dbContextFactory)
        => _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

    /// <summary>Calcule la DateKey YYYYMMDD d'une date .NET.</summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>
    /// Calcule la Déclaration TVA sur une période [DateKey début ; DateKey fin] inclus.
    /// - Bandes par (Catégorie, Taux) : TVA collectée
    /// - Entrées et avoirs            : TVA déductible
    /// </summary>
    public async Task<(DeclarationTva Kpis, List<BandeTva> Bandes)> GetDeclarationTvaAsync(
        int duKey, int auKey, CancellationToken ct = default)
    {
        // Each call builds its own context from the factory and disposes it on return, so calls do
        // not share tracked state.
        using var ctx = _factory();

        // ── Agrégation par (Catégorie, Taux) → TVA collectée ──────────────
        var collecte = await (
            from e in ctx.EntreesDetailMonopsone.AsNoTracking()
            where e.DateKey >= duKey && e.DateKey <= auKey
            join p in ctx.DimProduits.AsNoTracking() on e.ProduitId equals p.ProduitId into pg
            from pr in pg.DefaultIfEmpty()
            join m in ctx.DimMonopsone.AsNoTracking() on e.ProduitId equals m.ProduitId into mg
            from mp in mg.DefaultIfEmpty()
            join l in ctx.DimLabo.AsNoTracking() on e.LaboId equals l.LaboId into lg
            from la in lg.DefaultIfEmpty()
            select new
            {
                // Entries with no matching lab fall into "Autres". The key is (category, rate), so
                // one category sold at two rates gives two separate bands.
                Cat = la != null ? la.FamillePrincipale : "Autres",
                TauxTva = mp != null && mp.TvaPct > 0 ? mp.TvaPct / 100m
                          : (pr != null ? pr.TauxTVA : 0),
                BaseHt = e.QteEntree * e.PrixAchatHT,
                Tva = e.QteEntree * e.PrixAchatHT * (mp != null ? mp.TvaPct : 0) / 100m
            } into x
            group x by new { x.Cat, x.TauxTva } into g
            select new
            {
                // A rate of zero later becomes an "exonéré" band label.
                CategorieProduit = g.Key.Cat,
                TauxTva = g.Key.TauxTva,
                BaseHt = g.Sum(x => x.BaseHt),
                Tva = g.Sum(x => x.Tva)
            }
        ).ToListAsync(ct);

        // ── Entrées et avoirs → TVA déductible ────────────────────────────
        var achats = await ctx.EntreesDetailMonopsone
            .AsNoTracking()
            .Where(e => e.DateKey >= duKey && e.DateKey <= auKey)
            .Select(e => new
            {
                EstAvoir = e.QteEntree < 0,
                TotalTva = Math.Abs(e.QteEntree * e.PrixAchatHT * e.TvaPct / 100m)
            })
            .ToListAsync(ct);

        // ── Bandes triées par catégorie puis par taux ─────────────────────
        var bandes = collecte
            .OrderBy(v => v.CategorieProduit)
            .ThenBy(v => v.TauxTva)
            .Select(v => new BandeTva
            {
                Libelle = v.TauxTva == 0 ? v.CategorieProduit + " — exonéré" : v.CategorieProduit ?? "",
                Taux = v.TauxTva,
                BaseHt = v.BaseHt,
                Tva = v.Tva
            })
            .ToList();

        // The collected total is summed from the bands, so it always matches the sum of the
        // displayed rows.
        var totalTvaCollecte = bandes.Sum(b => b.Tva);

        // ── Avoirs en déduction ───────────────────────────────────────────
        var totalTvaDeductible = achats.Sum(a => a.EstAvoir ? -a.TotalTva : a.TotalTva);

        // ── Net à payer = TVA collectée − TVA déductible ──────────────────
        var totalTvaEffective = totalTvaCollecte - totalTvaDeductible;

        // ── KPIs ──────────────────────────────────────────────────────────
        var ventesBrutes = 0m;
        foreach (var b in bandes)
            ventesBrutes += b.BaseHt;
        // VentesNettesTtc holds the pre-tax base, and VentesBrutesTtc adds collected VAT to it.
        // For example, a base of 1000 with 190 collected gives 1190 gross and an effective rate of
        // 19%. An empty period gives a rate of 0 rather than dividing by zero.
        var kpis = new DeclarationTva
        {
            VentesBrutesTtc = ventesBrutes + totalTvaCollecte,
            TvaCollectee    = totalTvaCollecte,
            TvaDeductible   = totalTvaDeductible,
            NetAPayer       = totalTvaEffective,
            VentesNettesTtc = ventesBrutes,
            TauxEffectifPct = ventesBrutes > 0
                ? totalTvaCollecte / ventesBrutes * 100m
                : 0
        };

        return (kpis, bandes);
    }

    /// <summary>
    /// Journal d'Achats Monopsone : entrées + avoirs sur la période [duKey ; auKey],
    /// triés par date puis par entrée.
    /// </summary>
    public async Task<List<JournalAchatLigne>> GetJournalAchatsAsync(
        int duKey, int auKey, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // A negative QteEntree marks a credit note. Ht, Tva and Ttc keep their sign here, so
        // credit-note lines come out negative in the journal.
        var detailEntrees = await ctx.EntreesDetailMonopsone
            .AsNoTracking()
            .Where(e => e.DateKey >= duKey && e.DateKey <= auKey)
            .Select(e => new
            {
                e.DateKey,
                e.FournisseurId,
                e.EntreeId,
                EstAvoir = e.QteEntree < 0,
                Ht = e.QteEntree * e.PrixAchatHT,
                Tva = e.QteEntree * e.PrixAchatHT * e.TvaPct / 100m,
                Ttc = e.QteEntree * e.PrixAchatHT * (1 + e.TvaPct / 100m)
            })
            .ToListAsync(ct);
        // Supplier ids are deduplicated so each supplier is read once through a single IN query
        // instead of once per line.
        var fIds = detailEntrees.Select(e => e.FournisseurId).Distinct().ToList();
        var fournisseurs = await ctx.DimFournisseur.AsNoTracking()
            .Where(f => fIds.Contains(f.FournisseurId))
            .ToDictionaryAsync(f => f.FournisseurId, ct);
        // Sorting happens in memory after the load. Lines from the same entry stay grouped under
        // their date.
        return detailEntrees
            .OrderBy(e => e.DateKey)
            .ThenBy(e => e.EntreeId)
            .Select(e =>
        {
            // When the supplier is not found, the line is still emitted, with "—" as the name and
            // an empty tax number.
            fournisseurs.TryGetValue(e.FournisseurId, out var f);
            return new JournalAchatLigne
            {
                EntreeId = e.EntreeId,
                Date = FormatDateKey(e.DateKey),
                Fournisseur = f?.Nom ?? "—",
                Nif = f?.NumeroIdentificationFiscal ?? "",
                Ht = e.Ht,
                Tva = e.Tva,
                Ttc = e.Ttc,
                EstAvoir = e.EstAvoir
            };
        }).ToList();
    }

    /// <summary>
    /// Splits a YYYYMMDD key produced by DateKey into a DD/MM/YYYY string.
    /// </summary>
    private static string FormatDateKey(int key)
    {
        // The day is the last two digits, the month the two before them, and the year everything
        // above.
        int j = key % 100;
        int m = (key / 100) % 100;
        int a = key / 10000;
        return $"{j:00}/{m:00}/{a:0000}";
    }

    /// <summary>
    /// Registre des timbres : factures réglées en espèces (ModeReglement = 0)
    /// sur la période [duUtc ; auUtcExclusive[.
    /// Le montant des timbres est accumulé depuis MontantTimbre.
    /// </summary>
    public async Task<RegistreTimbre> GetRegistreTimbresAsync(
        DateTime duUtc, DateTime auUtcExclusive, CancellationToken ct = default)
    {
        using var ctx = _factory();

        // The end bound is exclusive, unlike the inclusive DateKey range used by the other two
        // methods. Only cash payments (ModeReglement 0) are counted.
        var factures = await ctx.FacturesVentes
            .AsNoTracking()
            .Where(f =>
                f.ModeReglement == 0                       // espèces
                && f.DateFacture >= duUtc
                && f.DateFacture < auUtcExclusive)
            .Select(f => new { f.MontantTTC, f.MontantTimbre })
            .ToListAsync(ct);

        // With no matching invoices, the count and both sums are 0.
        return new RegistreTimbre
        {
            NbFactures      = factures.Count,
            MontantTtcEspeces = factures.Sum(x => x.MontantTTC),
            MontantTimbres  = factures.Sum(x => x.MontantTimbre)
        };
    }
}
