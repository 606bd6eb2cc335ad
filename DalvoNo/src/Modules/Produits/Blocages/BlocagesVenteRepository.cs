using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Blocages;

/// <summary>
/// Lit et enregistre les blocages de vente. Une règle vise soit un produit (blocage
/// générique), soit un lot précis (clé <c>LigneEntreeId</c>).
/// </summary>
public class BlocagesVenteRepository
{
    private readonly Func<DbContext> _dbFactory;

    public BlocagesVenteRepository(Func<DbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Situation de blocage d'un lot : produit, stock courant (telle que lue à l'instant)
    /// et les règles applicables. Renvoie null si aucun blocage n'existe, si le lot est
    /// introuvable ou si aucune règle ne le concerne.
    /// Lecture seule.
    /// </summary>
    public async Task<SituationBlocageLot?> LireLotAsync(int ligneEntreeId,
                                                         CancellationToken ct = default)
    {
        // Each call opens its own context from the factory and disposes it at the end of the
        // method.
        await using var db = _dbFactory();

        // An empty rule table answers null here, before the lot is even read, so the common case
        // with no blocks costs one query.
        if (!await db.Set<BlocageVenteSet>().AnyAsync(ct)) return null;

        var lot = await db.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.Id == ligneEntreeId)
            .Select(l => new
            {
                l.Id,
                l.ProduitId,
                l.CodeBarre,
                l.Lot,
                NomCommercial = l.Produit.NomCommercial,
                QteStock      = l.Produit.QteStock
            })
            .FirstOrDefaultAsync(ct);

        if (lot is null) return null;

        var blocages = await db.Set<BlocageVenteSet>().AsNoTracking()
            .Where(b => b.LigneEntreeId == ligneEntreeId || b.ProduitId == lot.ProduitId)
            .ToListAsync(ct);

        if (blocages.Count == 0) return null;

        // The lot-specific rule and the product-wide rule are picked apart. If several rows match
        // one key, only the first one is kept.
        var exact = blocages.FirstOrDefault(b => b.LigneEntreeId == ligneEntreeId);
        var gen   = blocages.FirstOrDefault(b => b.ProduitId == lot.ProduitId);

        // This is the stock of the whole product, read from the product. It is separate from the
        // lot's own quantity below.
        var qteStock = lot.QteStock;

        // Le stock du lot est lu à part, sur ses propres lignes de stock.
        var qteLot = (await db.Set<StockSet>().AsNoTracking()
            .Where(s => s.LigneEntreeSetId == ligneEntreeId)
            .SumAsync(s => (decimal?)s.Qte, ct)) ?? 0m;

        // Lots du même produit, visés par le blocage générique.
        IReadOnlyCollection<int> lotsDuProduit;
        if (gen is null)
        {
            // With no product-wide rule there are no sibling lots to report, so their query is
            // skipped.
            lotsDuProduit = [];
        }
        else
        {
            lotsDuProduit = await db.Set<LigneEntreeSet>().AsNoTracking()
                .Where(l => l.ProduitId == lot.ProduitId)
                .Select(l => l.Id)
                .ToListAsync(ct);
        }

        return new SituationBlocageLot(
            lot.Id, lot.ProduitId, lot.NomCommercial, lot.CodeBarre, lot.Lot,
            qteLot, qteStock,
            exact is null ? null : new BlocageVenteRegle(exact.Id, exact.Seuil, exact.Motif),
            gen   is null ? null : new BlocageVenteRegle(gen.Id,   gen.Seuil,   gen.Motif),
            lotsDuProduit);
    }

    /// <summary>
    /// Situation d'un lot et règles enregistrées qui le visent, comme
    /// <see cref="BlocagesVenteRepository.LireLotAsync"/> les capte, mais renvoyée même
    /// sans aucune règle. Renvoie null seulement si le lot est introuvable.
    /// </summary>
    public async Task<SituationBlocageLot?> LireCiblesAsync(int ligneEntreeId,
                                                            CancellationToken ct = default)
    {
        await using var db = _dbFactory();

        var lot = await db.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.Id == ligneEntreeId)
            .Select(l => new
            {
                l.Id,
                l.ProduitId,
                l.CodeBarre,
                l.Lot,
                NomCommercial = l.Produit.NomCommercial,
                QteStock      = l.Produit.QteStock
            })
            .FirstOrDefaultAsync(ct);

        if (lot is null) return null;

        var blocages = await db.Set<BlocageVenteSet>().AsNoTracking()
            .Where(b => b.LigneEntreeId == ligneEntreeId || b.ProduitId == lot.ProduitId)
            .ToListAsync(ct);

        var exact = blocages.FirstOrDefault(b => b.LigneEntreeId == ligneEntreeId);
        var gen   = blocages.FirstOrDefault(b => b.ProduitId == lot.ProduitId);

        // The sum over a nullable quantity is null when the lot has no stock rows. It falls back
        // to 0 so the caller always gets a number.
        var qteLot = (await db.Set<StockSet>().AsNoTracking()
            .Where(s => s.LigneEntreeSetId == ligneEntreeId)
            .SumAsync(s => (decimal?)s.Qte, ct)) ?? 0m;

        // Unlike LireLotAsync, the list of lots of the same product is always empty here, even
        // when a product-wide rule exists.
        return new SituationBlocageLot(
            lot.Id, lot.ProduitId, lot.NomCommercial, lot.CodeBarre, lot.Lot,
            qteLot, lot.QteStock,
            exact is null ? null : new BlocageVenteRegle(exact.Id, exact.Seuil, exact.Motif),
            gen   is null ? null : new BlocageVenteRegle(gen.Id,   gen.Seuil,   gen.Motif),
            Array.Empty<int>());
    }

    /// <summary>
    /// Tous les blocages, triés par produit, avec le libellé résolu du produit (ou du
    /// lot quand la cible est un lot précis).
    /// </summary>
    public async Task<List<BlocageVenteLigne>> ListerAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory();

        // Newest first. The final OrderBy/ThenBy is stable, so rows that tie on the sort key keep
        // this newest-first order.
        var blocages = await db.Set<BlocageVenteSet>().AsNoTracking()
            .OrderByDescending(b => b.CreeLe)
            .ToListAsync(ct);

        // Ids are gathered once so products and lots are each resolved in one batched query, not
        // one query per rule.
        var produitIds = blocages.Where(b => b.ProduitId.HasValue)
                                 .Select(b => b.ProduitId!.Value).Distinct().ToArray();
        var ligneIds   = blocages.Where(b => b.LigneEntreeId.HasValue)
                                 .Select(b => b.LigneEntreeId!.Value).Distinct().ToArray();

        var produits = await db.Set<ProduitSet>().AsNoTracking()
            .Where(p => produitIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        var lots = await db.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => ligneIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Lot, l.ProduitId, l.CodeBarre, l.QteStock, Nom = l.Produit.NomCommercial })
            .ToDictionaryAsync(l => l.Id, ct);

        return blocages.Select(b =>
        {
            string libelle;
            // A lot rule whose lot row no longer exists falls through to the product branch, then
            // to "—".
            if (b.LigneEntreeId is int lotId && lots.TryGetValue(lotId, out var lot))
            {
                var nom = lot.Nom;
                // Without a product name the label is just the lot code. Otherwise it reads e.g.
                // "Name — lot L12".
                libelle = string.IsNullOrWhiteSpace(nom) ? lot.Lot : $"{nom} — lot {lot.Lot}";
            }
            else if (b.ProduitId is Guid pid2 && produits.TryGetValue(pid2, out var p2))
            {
                // A product with no commercial name is shown by its Guid.
                libelle = p2.NomCommercial ?? pid2.ToString();
            }
            else
            {
                libelle = "—";
            }

            bool surLot = b.LigneEntreeId.HasValue;
            var lotVise = surLot && lots.TryGetValue(b.LigneEntreeId!.Value, out var lv) ? lv : null;
            // Sorted by label, product rules (false) before lot rules.
            return new BlocageVenteLigne(
                b.Id,
                surLot,
                lotVise?.ProduitId ?? b.ProduitId ?? Guid.Empty,
                libelle,
                b.LigneEntreeId,
                lotVise?.CodeBarre,
                lotVise?.Lot,
                b.Seuil,
                surLot ? lotVise?.QteStock ?? 0m
                       : b.ProduitId is Guid pp && produits.TryGetValue(pp, out var pr) ? pr.QteStock : 0m,
                b.Motif,
                b.CreeLe,
                b.ModifieLe);
        })
        .OrderBy(l => l.Produit, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(l => l.SurLot)
        .ToList();
    }

    /// <summary>
    /// Crée ou modifie une règle — upsert sur la cible : une même cible ne porte qu'une
    /// seule règle.
    /// </summary>
    public async Task<int> EnregistrerAsync(Guid? produitId, int? ligneEntreeId, decimal? seuil,
                                            string? motif, CancellationToken ct = default)
    {
        // Exactly one target is required. Both null and both set are rejected alike.
        if ((produitId is null) == (ligneEntreeId is null))
            throw new ArgumentException(
                "Un blocage vise un produit OU un lot, exactement l'un des deux.");
        // A null threshold is allowed: the pattern `is < 0` is false for null.
        if (seuil is < 0)
            throw new ArgumentException("Le seuil ne peut pas être négatif.");

        // A blank reason is stored as null. Anything else is trimmed, then cut to 500 characters.
        var motifNettoye = string.IsNullOrWhiteSpace(motif) ? null : motif.Trim();
        if (motifNettoye?.Length > 500) motifNettoye = motifNettoye[..500];

        await using var db = _dbFactory();

        // The lookup uses only the given target key, which keeps one rule per product or per lot.
        var existant = await db.Set<BlocageVenteSet>()
            .FirstOrDefaultAsync(b => produitId != null
                                          ? b.ProduitId == produitId
                                          : b.LigneEntreeId == ligneEntreeId,
                                 ct);

        if (existant is null)
        {
            existant = new BlocageVenteSet
            {
                ProduitId      = produitId,
                LigneEntreeId  = ligneEntreeId,
                Seuil          = seuil,
                Motif          = motifNettoye,
                CreeLe         = DateTime.Now
            };

            db.Add(existant);
        }
        else
        {
            // On update the creation date is left as is. Only the threshold, the reason and the
            // modification date change.
            existant.Seuil    = seuil;
            existant.Motif    = motifNettoye;
            existant.ModifieLe = DateTime.Now;
        }

        await db.SaveChangesAsync(ct);
        // For a new rule, the Id is filled in by SaveChangesAsync.
        return existant.Id;
    }

    /// <summary>
    /// Retire un blocage (« Lever »). Renvoie vrai si une règle a été supprimée.
    /// </summary>
    public async Task<bool> LeverAsync(int id, CancellationToken ct = default)
    {
        await using var db = _dbFactory();

        // The delete runs directly in the database without loading the entity. An unknown id
        // deletes nothing and returns false.
        var supprimees = await db.Set<BlocageVenteSet>()
            .Where(b => b.Id == id)
            .ExecuteDeleteAsync(ct);

        return supprimees > 0;
    }
}
