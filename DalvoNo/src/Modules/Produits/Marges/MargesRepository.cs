using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;

namespace DalvoNo.Modules.Produits.Marges;

/// <summary>
/// Accès aux données de la fonctionnalité Marges : seuils <see cref="MargeMinimumProduitSet"/>
/// et lignes pour analyse marge <see cref="LigneMargeEntree"/>.
/// </summary>
public class MargesRepository
{
    private readonly Func<AppDbContext> _factory;

    public MargesRepository(Func<AppDbContext> dbContextFactory)
    {
        // Each method creates its own context from the factory and disposes it when it ends.
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>Pseudo produits ayant un seuil défini, pour le sous-ensemble demandé.</summary>
    public async Task<Dictionary<Guid, decimal>> GetMinimumsAsync(IEnumerable<Guid> produitIds, CancellationToken ct = default)
    {
        // Duplicate ids are dropped. A null or empty input returns an empty dictionary without a
        // query.
        List<Guid> ids = produitIds?.Distinct().ToList() ?? [];
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, decimal>();
        }

        using AppDbContext ctx = _factory();
        // The dictionary throws if the table holds two rows for the same product.
        return await ctx.MargesMinimumsProduits
            .AsNoTracking()
            .Where(m => ids.Contains(m.ProduitId))
            .ToDictionaryAsync(m => m.ProduitId, m => m.MargeMinimum, ct);
    }

    /// <summary>Seuil unique d'un pseudo produit, <c>null</c> s'il n'est pas suivi.</summary>
    public async Task<decimal?> GetMinimumAsync(Guid produitId, CancellationToken ct = default)
    {
        // An empty id is never tracked, so the database is not queried.
        if (produitId == Guid.Empty)
        {
            return null;
        }

        using AppDbContext ctx = _factory();
        // The nullable cast makes a missing row come back as null instead of zero.
        return await ctx.MargesMinimumsProduits
            .AsNoTracking()
            .Where(m => m.ProduitId == produitId)
            .Select(m => (decimal?)m.MargeMinimum)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Définit le seuil d'un pseudo produit (créé ou mis à jour). <paramref name="fraction"/> <c>null</c> ou inférieur ou égal
    /// à zéro : le suivi est retiré — le pseudo produit n'a alors plus de seuil.
    /// </summary>
    public async Task DefinirMinimumAsync(Guid produitId, decimal? fraction)
    {
        // An empty id is ignored: nothing is created or deleted.
        if (produitId == Guid.Empty)
        {
            return;
        }

        using AppDbContext ctx = _factory();

        // A null, zero or negative fraction removes the row instead of storing it. Deleting when
        // no row exists does nothing.
        if (fraction is null or <= 0)
        {
            // Aucun seuil utile saisi : le pseudo passe hors suivi.
            await ctx.MargesMinimumsProduits
                .Where(m => m.ProduitId == produitId)
                .ExecuteDeleteAsync();
            return;
        }

        // La fraction est stockée arrondie à quatre décimales.
        fraction = Math.Round(fraction.Value, 4);

        MargeMinimumProduitSet? existante = await ctx.MargesMinimumsProduits.FirstOrDefaultAsync(m => m.ProduitId == produitId);
        if (existante is null)
        {
            ctx.MargesMinimumsProduits.Add(new MargeMinimumProduitSet
            {
                ProduitId = produitId,
                MargeMinimum = fraction.Value,
                ModifieLe = DateTime.Now
            });
        }
        else if (existante.MargeMinimum != fraction.Value)
        {
            // The value and date are written only when the rounded value changes, so saving the
            // same threshold keeps its modification date.
            existante.MargeMinimum = fraction.Value;
            existante.ModifieLe = DateTime.Now;
        }

        // If nothing was added or changed, this save writes nothing.
        await ctx.SaveChangesAsync();
    }

    /// <summary>
    /// Lignes d'entrée fournisseur, filtrées par le prédicat passé, projetées pour l'analyse marge
    /// <see cref="LigneMargeEntree.Evaluer"/>.
    /// </summary>
    public async Task<List<LigneMargeEntree>> ChargerLignesAsync(System.Linq.Expressions.Expression<Func<LigneEntreeSet, bool>> filtre, CancellationToken ct = default)
    {
        using AppDbContext ctx = _factory();
        return await ctx.LigneEntrees
            .AsNoTracking()
            .Where(filtre)
            .Where(l => l.Entree is EntreeFournisseurSet)
            .Select(l => new LigneMargeEntree
            {
                LigneId = l.Id,
                EntreeId = l.EntreeId,
                NumeroEntree = ((EntreeFournisseurSet)l.Entree).Numero,
                DateEntree = l.Entree.DateEntree,
                EstFacture = l.Entree.TypeEntree == TypeEntree.Facture,
                FournisseurId = ((EntreeFournisseurSet)l.Entree).FournisseurId,
                Fournisseur = ((EntreeFournisseurSet)l.Entree).Fournisseur.Nom ?? string.Empty,
                ProduitId = l.ProduitId,
                Produit = l.Produit.NomCommercial,
                EstParapharmacie = l.Produit is ParapharmacieSet,
                Lot = l.Lot,
                Qte = l.Qte,
                PrixHt = l.PrixHt,
                Ppa = l.Ppa,
                Shp = l.Shp,
                PrixVente = l.PrixVente,
                Net = l.Net,
                QteStock = l.Produit.QteStock
            })
            .ToListAsync(ct);
    }

    /// <summary>
    /// Évalue, en place, les lignes d'entrée préchargées (<see cref="LigneMargeEntree.Evaluer"/>) avec les seuils de marge,
    /// l'historique fournisseur jusqu'à la date d'entrée la plus récente et le ratio de marge faible de la configuration.
    /// </summary>
    public async Task EvaluerAsync(List<LigneMargeEntree> lignes, CancellationToken ct = default)
    {
        // A null or empty list is left as is, with no query.
        if (lignes is null || lignes.Count == 0)
        {
            return;
        }

        List<Guid> produits = lignes.Select(l => l.ProduitId).Distinct().ToList();
        Dictionary<Guid, decimal> minimums = await GetMinimumsAsync(produits, ct);
        // The history is cut at the latest entry date of the batch, day included, so it holds the
        // batch's own lines and nothing entered after them. Only products present in the batch are
        // loaded.
        Dictionary<Guid, List<PointMarge>> historique = await GetHistoriqueFournisseurAsync(
            produits,
            lignes.Max(l => l.DateEntree),
            ct);
        // When the parameter cache is not loaded, the low-margin ratio falls back to 0.70, so
        // evaluation still runs with that ratio.
        decimal ratio = ParametresCache.Current?.MargeFaibleRatio ?? 0.70m;
        LigneMargeEntree.Evaluer(lignes, minimums, historique, ratio);
    }

    /// <summary>
    /// Points de l'historique fournisseur des pseudo produits demandés :
    /// une ligne du jeu d'historique ne porte pas sa marge en base, seulement son prix HT et son PPA. <paramref name="jusquAuInclus"/>
    /// (jour compris) borne le jeu à cette date ; sans borne, toutes les entrées fournisseur sont prises.
    /// Les lignes dont la marge ne peut être calculée n'ont pas de point.
    /// </summary>
    public async Task<Dictionary<Guid, List<PointMarge>>> GetHistoriqueFournisseurAsync(IEnumerable<Guid> produitIds, DateTime? jusquAuInclus = null, CancellationToken ct = default)
    {
        List<Guid> ids = produitIds?.Distinct().ToList() ?? [];
        if (ids.Count == 0)
        {
            return [];
        }

        // Jour compris : borne exclusive à minuit du lendemain.
        DateTime? borne = jusquAuInclus?.Date.AddDays(1);
        // Le jeu est chargé pour tous les pseudo produits demandés en une seule requête.
        using AppDbContext ctx = _factory();
        var lignes = await ctx.LigneEntrees
            .AsNoTracking()
            .Where(l => ids.Contains(l.ProduitId) && l.Entree is EntreeFournisseurSet
                && (borne == null || l.Entree.DateEntree < borne))
            .Select(l => new { l.ProduitId, l.Id, l.Entree.DateEntree, l.PrixHt, l.Ppa })
            .ToListAsync(ct);

        var historique = new Dictionary<Guid, List<PointMarge>>();
        foreach (var l in lignes)
        {
            decimal? marge = AnalyseMarge.MargeSaisie(l.PrixHt, l.Ppa);
            // Lines whose margin cannot be computed are skipped. A product with no usable line has
            // no key in the result, not an empty list.
            if (marge is decimal m)
            {
                if (!historique.TryGetValue(l.ProduitId, out var points))
                {
                    historique[l.ProduitId] = points = [];
                }
                points.Add(new PointMarge(l.DateEntree, l.Id, m));
            }
        }

        // Tri chronologique (date, puis numéro de ligne) par produit.
        foreach (List<PointMarge> points in historique.Values)
        {
            // Lines with the same date are ordered by line id, which keeps the order stable from
            // one load to the next.
            points.Sort(static (a, b) => a.Date != b.Date ? a.Date.CompareTo(b.Date) : a.LigneId.CompareTo(b.LigneId));
        }
        return historique;
    }
}
