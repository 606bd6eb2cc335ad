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
        var collecte = await ctx.FaitVentes.AsNoTracking()
            .Where(f => f.DateKey >= duKey && f.DateKey <= auKey)
            // The key is (category, rate), so one category sold at two rates gives two bands; a
            // rate of zero later becomes an "exonéré" band label.
            .GroupBy(f => new { f.CategorieProduit, f.TauxTva })
            .Select(g => new { g.Key.CategorieProduit, g.Key.TauxTva, BaseHt = g.Sum(f => f.MontantHt), Tva = g.Sum(f => f.MontantTva) })
            .ToListAsync(ct);

        // ── Entrées et avoirs → TVA déductible ────────────────────────────
        var achats = await ctx.FaitAchats
            .AsNoTracking()
            .Where(e => e.DateKey >= duKey && e.DateKey <= auKey)
            .Select(e => new { e.EstAvoir, TotalTva = Math.Abs(e.TotalTva) })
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

        var kpis = new DeclarationTva { Collectee = totalTvaCollecte, Deductible = totalTvaDeductible };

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
        // Credit-note lines come out negative in the journal, one line per entry.
        var detailEntrees = await ctx.FaitAchats
            .AsNoTracking()
            .Where(e => e.DateKey >= duKey && e.DateKey <= auKey)
            .GroupBy(e => new { e.DateKey, e.FournisseurId, e.EntreeId, e.EstAvoir })
            .Select(g => new
            {
                g.Key.DateKey,
                g.Key.FournisseurId,
                g.Key.EntreeId,
                g.Key.EstAvoir,
                Ht = g.Sum(e => e.EstAvoir ? -Math.Abs(e.TotalHt) : e.TotalHt),
                Tva = g.Sum(e => e.EstAvoir ? -Math.Abs(e.TotalTva) : e.TotalTva),
                Ttc = g.Sum(e => e.EstAvoir ? -Math.Abs(e.TotalTtc) : e.TotalTtc)
            })
            .ToListAsync(ct);
        // Supplier ids are deduplicated so each supplier is read once through a single IN query
        // instead of once per line.
        var fIds = detailEntrees.Select(e => e.FournisseurId).Distinct().ToList();
        var fournisseurs = await ctx.Fournisseurs.AsNoTracking()
            .Where(f => fIds.Contains(f.Id))
            .ToDictionaryAsync(f => f.Id, ct);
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
