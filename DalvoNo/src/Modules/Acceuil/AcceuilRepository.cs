using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Acceuil;

public class AcceuilRepository
{
    private readonly Func<AppDbContext> _factory;

    public AcceuilRepository(Func<AppDbContext> dbContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    public async Task<UtilisateurInfo?> GetUtilisateurAsync(int id, CancellationToken ct = default)
    {
        // Each call opens and disposes its own context, so calls do not share tracking state.
        using var ctx = _factory();
        return await ctx.Set<EmployeSet>()
            .AsNoTracking()
            .Where(x => x.Id == id)
            .Select(x => new UtilisateurInfo
            {
                Prenom = x.Prenom,
                Nom = x.Nom,
                Role = x.Role != null ? x.Role.Nom : null
            })
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// La session telle qu'elle est en base : ses montants théoriques ne bougent que par les règles de la base.
    /// </summary>
    public SessionSet? GetSession(int id)
    {
        using var ctx = _factory();
        return ctx.Set<SessionSet>().AsNoTracking().FirstOrDefault(s => s.Id == id);
    }

    /// <summary>
    /// Produits ayant une rupture (qte_stock_snapshot &lt;= 0) ET ayant eu au moins 1 vente dans les 30 derniers jours.
    /// </summary>
    public async Task<int> CountRupturesAsync(CancellationToken ct = default)
    {
        using var ctx = _factory();
        return await ctx.ProduitStats
            .AsNoTracking()
            .CountAsync(p => p.QteStockSnapshot <= 0 && p.UnitesVendues30J > 0, ct);
    }

    /// <summary>
    /// Stocks dont l'expiration existe et est strictement avant aujourd'hui (peremptés),
    /// et stocks avec expiration dans la fenêtre [aujourd'hui ; aujourd'hui + seuil jours[ (proches péremption).
    /// </summary>
    public async Task<(int Peremptes, int Proches)> CountPeremptionsAsync(CancellationToken ct = default)
    {
        using var ctx = _factory();

        // A missing parameter cache or a zero or negative setting falls back to 90 days, so the
        // window is never empty or reversed.
        var seuilJours = ParametresCache.Current?.SeuilProchePeremptionJours ?? 90;
        if (seuilJours <= 0) seuilJours = 90;
        var today = DateTime.Today;
        var limite = today.AddDays(seuilJours);

        // The query is built once and run twice, so each count is a separate database round trip.
        // It counts stock rows with quantity above zero, not distinct batches.
        var avecExp = ctx.Stock
            .AsNoTracking()
            .Where(s => s.Qte > 0)
            .Join(
                ctx.LigneEntrees.AsNoTracking().Where(l => l.Expiration != null && l.Expiration < limite),
                s => s.LigneEntreeSetId,
                l => l.Id,
                (s, l) => l.Expiration);

        // With a threshold of 90, yesterday's expiry counts as expired, while today's and the next
        // 89 days count as near expiry.
        var peremptes = await avecExp.CountAsync(e => e < today, ct);
        var proches = await avecExp.CountAsync(e => e >= today, ct);

        return (peremptes, proches);
    }

    public async Task<int> CountRejetsAcorrigerAsync(CancellationToken ct = default)
    {
        await using var ctx = _factory();
        return await ctx.SortieVenteChifaSets
            .AsNoTracking()
            .Where(x => x.IsRejected && !x.IsRejectionFixed)
            .CountAsync(ct);
    }

    public async Task<int> CountFacturesEchuesAsync(CancellationToken ct = default)
    {
        using var ctx = _factory();
        var today = DateTime.Today;
        return await ctx.Set<EntreeFournisseurSet>()
            .AsNoTracking()
            .CountAsync(e => e.Echeance.HasValue && e.Echeance.Value < today, ct);
    }
}
