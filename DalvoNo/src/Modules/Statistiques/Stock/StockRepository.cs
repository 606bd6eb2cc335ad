using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;

namespace DalvoNo.Modules.Statistiques.Stock;

/// <summary>
/// Source de DONNÉES de la cockpit Stock & Approvisionnement (lecture seule).
///
/// <para><b>peremption</b> interroge PostgreSQL en direct (lots en stock et leur date de péremption).</para>
///
/// <para><b>ruptures</b> et <b>dormants</b> reposent sur le stock vivant et sur les agrégats
/// <c>ProduitStats</c>, interrogés en direct, avec <c>UnitesVendues30J</c> réel pour les ruptures.
/// </para>
/// </summary>
public partial class StockRepository
{
    private readonly Func<AppDbContext> _factory;
    public StockRepository(Func<AppDbContext> dbContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>KPI du bloc stock : valeur d'achat, nb produits avec stock, capital mobilisé en
    /// produits inactifs, alertes actives (péremption + rupture).</summary>
    public async Task<StockKpis> GetKpisAsync(CancellationToken ct = default)
    {
        // Each call creates its own context and disposes it on return, so calls never share
        // tracked state.
        using var ctx = _factory();

        // Stock vivant : seules comptent les lignes de stock dont la Qte est > 0.
        var vivant = await StockVivantAsync(ctx, ct);
        decimal valeur = 0m, valeurVente = 0m;
        var nbProduits = 0;
        foreach (var (qte, net, prixVente) in await ctx.Stock.AsNoTracking()
            .Where(s => s.Qte > 0)
            .Select(s => new ValueTuple<decimal, decimal, decimal>(s.Qte, s.LigneEntreeSet!.Net, s.LigneEntreeSet!.PrixVente))
            .ToListAsync(ct))
        {
            valeur += qte * net;
            valeurVente += qte * prixVente;
            // This counts stock rows with Qte > 0, not distinct products, so a product held in two
            // lots adds 2.
            nbProduits++;
        }

        var ruptures = 0;
        await foreach (var p in ctx.ProduitStats.AsNoTracking()
            .Where(p => p.UnitesVendues30J > 0).Select(p => p.ProduitId).AsAsyncEnumerable())
            if (!vivant.TryGetValue(p, out var v) || v.Qte <= 0) ruptures++;
        var lots = await LoadPeremptionLotsAsync(ctx, ct);
        return new StockKpis
        {
            ValeurCout = valeur, ValeurVente = valeurVente, NbReferences = nbProduits, NbRuptures = ruptures,
            ValeurPerimes = lots.Where(l => l.EstPerime).Sum(l => l.Valeur),
            ValeurProchePeremption = lots.Where(l => !l.EstPerime).Sum(l => l.Valeur),
        };
    }

    private static async Task<Dictionary<Guid, (decimal Qte, decimal Valeur)>> StockVivantAsync(AppDbContext ctx, CancellationToken ct)
        => (await ctx.Stock.AsNoTracking()
                .GroupBy(s => s.LigneEntreeSet!.ProduitId)
                .Select(g => new { g.Key, Qte = g.Sum(s => s.Qte), Valeur = g.Sum(s => s.Qte > 0 ? s.Qte * s.LigneEntreeSet!.Net : 0m) })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => (x.Qte, x.Valeur));

    /// <summary>Lots en stock dont la péremption est échue ou prochaine (seuil paramétreur,
    /// défaut 90 j). Tri : date de péremption ascendante.</summary>
    public async Task<List<LotPeremption>> GetPeremptionAsync(CancellationToken ct = default)
    {
        using var ctx = _factory();
        var lots = await LoadPeremptionLotsAsync(ctx, ct);
        // Lots sharing an expiry date keep their query order, because OrderBy is stable.
        return lots.OrderBy(l => l.Expiration).ToList();
    }

    /// <summary>Lots en stock (Qte &gt; 0) dont l'Expiration est connue et &lt; aujourd'hui +
    /// seuil, par jointure StockSet→LigneEntreeSet sur <c>LigneEntreeSetId</c>. Nom via
    /// <c>DimProduit</c> direct. <c>EstPerime</c> = date de péremption antérieure à aujourd'hui.</summary>
    private static async Task<List<LotPeremption>> LoadPeremptionLotsAsync(AppDbContext ctx, CancellationToken ct)
    {
        var seuil = ParametresCache.Current.SeuilProchePeremptionJours;
        // A zero or negative setting falls back to 90 days, so the window is never empty or
        // backwards.
        if (seuil <= 0) seuil = 90;
        var today = DateTime.Today;
        // Example: with a threshold of 90 and today 1 March, lots expiring before 30 May are kept,
        // including those already expired.
        var limite = today.AddDays(seuil);

        var lots = await ctx.Stock.AsNoTracking()
            .Where(s => s.Qte > 0)
            .Join(ctx.LigneEntrees.AsNoTracking()
                      .Where(l => l.Expiration != null && l.Expiration < limite),
                  s => s.LigneEntreeSetId,
                  l => l.Id,
                  (s, l) => new { s.Qte, l.Net, l.ProduitId, l.Lot, Exp = l.Expiration })
            .ToListAsync(ct);
        // Distinct keeps the Contains list, and so the SQL IN clause, to one entry per product
        // even when it has many lots.
        var produitIds = lots.Select(x => x.ProduitId).Distinct().ToList();
        // Noms : DimProduit direct.
        var noms = await ctx.DimProduits.AsNoTracking()
            .Where(d => produitIds.Contains(d.ProduitId))
            .ToDictionaryAsync(d => d.ProduitId, d => d.NomCommercial, ct);
        return lots.Select(x =>
        {
            var exp = x.Exp!.Value.Date;    // non-null : filtre Where Expiration != null
            return new LotPeremption
            {
                Produit      = noms.TryGetValue(x.ProduitId, out var n) ? n : "—",
                Lot          = x.Lot,
                Expiration   = exp,
                JoursRestants = (int)(exp - today).TotalDays,   // négatif pour le périmé
                Qte          = x.Qte,
                Valeur       = x.Qte * x.Net,
                EstPerime    = exp < today
            };
        }).ToList();
    }

    /// <summary>Ruptures sur produits actifs (UnitesVendues30J &gt; 0) : jointure agrégats
    /// ⟲ DimProduit, puis stock vivant rapproché en mémoire ; seuls les produits dont le stock
    /// vivant est ≤ 0 sont retenus. Tri : UnitesVendues30J décroissant, 100 lignes au plus.</summary>
    public async Task<List<RuptureLigne>> GetRupturesAsync(CancellationToken ct = default)
    {
        using var ctx = _factory();
        var vivant = await StockVivantAsync(ctx, ct);
        var lignes = await ctx.ProduitStats.AsNoTracking()
            .Where(p => p.UnitesVendues30J > 0)
            .Join(ctx.DimProduits.AsNoTracking(),
                  p => p.ProduitId,
                  d => d.ProduitId,
                  (p, d) => new { p.ProduitId, d.NomCommercial, p.Velocite, p.UnitesVendues30J, p.PointDeReapprovisionnement })
            .ToListAsync(ct);
        // A product missing from the live stock counts as Qte 0, so it is kept as a rupture.
        return lignes
            .Select(p => new
            {
                p,
                Qte = vivant.TryGetValue(p.ProduitId, out var v) ? v.Qte : 0m
            })
            .Where(x => x.Qte <= 0)
            .OrderByDescending(x => x.p.UnitesVendues30J)
            .Take(100)
            .Select(x => new RuptureLigne
            {
                Produit        = x.p.NomCommercial,
                QteStock       = x.Qte,
                Velocite       = x.p.Velocite,
                UnitesVendues30J = x.p.UnitesVendues30J,
                PointReappro   = x.p.PointDeReapprovisionnement
            })
            .ToList();
    }

    /// <summary>Produits avec stock vivant (Qte &gt; 0) mais sans vente depuis 90 j : aucun
    /// agrégat ou <c>UnitesVendues90J == 0</c>. <c>DerniereVente</c> (null = jamais vendu) est
    /// transportée sur la <see cref="DormantLigne"/> pour l'affichage, sans servir de filtre.
    /// Tri : valeur décroissante, 100 lignes au plus.</summary>
    public async Task<List<DormantLigne>> GetDormantsAsync(CancellationToken ct = default)
    {
        using var ctx = _factory();
        var vivant = await StockVivantAsync(ctx, ct);
        // Only products with positive live stock are considered. This list also bounds the two
        // lookups below.
        var ids = vivant.Where(kv => kv.Value.Qte > 0).Select(kv => kv.Key).ToList();
        var stats = await ctx.ProduitStats.AsNoTracking()
            .Where(p => ids.Contains(p.ProduitId))
            .Select(p => new { p.ProduitId, p.UnitesVendues90J, p.DerniereVente })
            .ToDictionaryAsync(p => p.ProduitId, ct);
        var noms = await ctx.DimProduits.AsNoTracking()
            .Where(d => ids.Contains(d.ProduitId))
            .ToDictionaryAsync(d => d.ProduitId, d => d.NomCommercial, ct);
        // A product with no ProduitStats row counts as dormant. Indexing vivant[id] cannot throw,
        // because every id came from vivant.
        return ids
            .Where(id => !stats.TryGetValue(id, out var p) || p.UnitesVendues90J == 0)
            .Select(id => new DormantLigne
            {
                Produit     = noms.TryGetValue(id, out var n) ? n : id.ToString(),
                QteStock    = vivant[id].Qte,
                Valeur      = vivant[id].Valeur,
                DerniereVente = stats.TryGetValue(id, out var p) ? p.DerniereVente : null
            })
            .OrderByDescending(d => d.Valeur)
            .Take(100)
            .ToList();
    }
}
