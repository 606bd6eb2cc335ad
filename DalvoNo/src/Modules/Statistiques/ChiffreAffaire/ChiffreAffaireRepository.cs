/*
 * Computes revenue statistics over a period given as inclusive yyyymmdd date keys: per product,
 * month, weekday and hour, plus purchases against sales per supplier and month. Each method opens
 * its own context from the injected factory, filters the shared sales projection from Ventes on
 * the key range, and groups on the server where it can. It then finishes ordering, labelling and
 * derived columns in memory. Pending items, free units and per-supplier sales are read by helper
 * types that get the same factory.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Shared;

namespace DalvoNo.Modules.Statistiques.ChiffreAffaire;

public class ChiffreAffaireRepository
{
    /// <summary>
    /// Every public method calls this factory once and disposes the context it returns, so no
    /// context or tracked entity is shared between calls.
    /// </summary>
    private readonly Func<AppDbContext> _factory;
    public ChiffreAffaireRepository(Func<AppDbContext> dbContextFactory)
    {
        _factory = dbContextFactory
            ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>
    /// Packs a date as year*10000 + month*100 + day, so integer order matches calendar order and a
    /// range test on two keys selects whole days; month 7, day 9 contributes 709.
    /// </summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>
    /// Flat sales row that the queries filter and group on; it is built inside the query, so the
    /// database still does the filtering and grouping.
    /// </summary>
    private sealed class LigneVente
    {
        public int DateKey { get; set; }
        public Guid ProduitId { get; set; }
        public decimal MontantVente { get; set; }
        public decimal Quantite { get; set; }
        public int Annee { get; set; }
        public int Mois { get; set; }
        public int JourSemaine { get; set; }
        public string NomJourSemaine { get; set; }
        public string Canal { get; set; }
        public string Org { get; set; }
        public string Origine { get; set; }
        public int Heure { get; set; }
    }

    /// <summary>
    /// Inner join with the date dimension, so a sales fact whose DateKey has no DimDates row is
    /// dropped from every statistic built on this projection.
    /// </summary>
    private static IQueryable<LigneVente> Ventes(AppDbContext ctx) =>
        from f in ctx.FaitVentes
        join d in ctx.DimDates on f.DateKey equals d.DateKey
        select new LigneVente
        {
            DateKey = f.DateKey, ProduitId = f.ProduitId, MontantVente = f.MontantNet, Quantite = f.Quantite,
            Annee = d.Annee, Mois = d.Mois, JourSemaine = d.JourSemaine, NomJourSemaine = d.NomJourSemaine,
            Canal = f.Canal, Org = f.Organisme, Origine = f.OrigineDocument, Heure = f.HeureLocale,
        };

    // CA et quantités par produit sur la période.
    // Le CA est calculé depuis la requête filtrée à la période (les CA par produit
    // doivent sommer exactement le CA d'ensemble affiché, pas l'historique complet).
    public async Task<(List<ProduitCaRow> Lignes, decimal CaTotal)> GetParProduitAsync
        (int du, int au, int top = 200, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // Both bounds are inclusive; this one filtered query feeds the per-product grouping and
        // the total.
        var q = Ventes(ctx).AsNoTracking().Where(f => f.DateKey >= du && f.DateKey <= au);

        // CA exactement comme le CA d'ensemble (mêmes lignes exclues) : groupé par produit
        var parProd = await q.GroupBy(f => f.ProduitId)
            .Select(g => new { ProduitId = g.Key, CA = g.Sum(f => f.MontantVente), Qte = g.Sum(f => (decimal)f.Quantite) })
            .OrderByDescending(r => r.CA)
            .Take(top)
            .ToListAsync(ct);
        // Sums every filtered line, not only the top rows kept by Take, so with more products than
        // top the rows add up to less than this total.
        var caTotal = await q.SumAsync(f => f.MontantVente, ct);

        // Names are fetched only for the products kept, in one query bounded by that list.
        var ids = parProd.Select(r => r.ProduitId).ToList();
        var noms = await ctx.Produits.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { ProduitId = p.Id, p.NomCommercial }).ToListAsync(ct);
        var nameMap = noms.ToDictionary(x => x.ProduitId, x => x.NomCommercial);

        // rang is incremented inside Select on the sorted in-memory list, so ranks follow the CA
        // order from 1; a product with no name or a blank name is shown by its Guid.
        var rang = 1;
        var lignes = parProd
            .Select(r => new ProduitCaRow
            {
                Rang = rang++,
                Produit = nameMap.TryGetValue(r.ProduitId, out var nom) && !string.IsNullOrWhiteSpace(nom)
                    ? nom : r.ProduitId.ToString(),
                CA = r.CA,
                Qte = r.Qte
            })
            .ToList();

        return (lignes, caTotal);
    }

    // CA par mois sur la période
    public async Task<List<MoisCaRow>> GetParMoisAsync
        (int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // Grouping and sums run on the server; ordering by year then month happens in memory on
        // the grouped results.
        var groups = await Ventes(ctx).AsNoTracking()
            .Where(f => f.DateKey >= du && f.DateKey <= au)
            .GroupBy(f => new { f.Annee, f.Mois })
            .Select(g => new { g.Key.Annee, g.Key.Mois, CA = g.Sum(f => f.MontantVente) })
            .ToListAsync(ct);

        // MoisFr is indexed by Mois - 1, so month numbers must be 1 to 12; month 2 of a year gives
        // "FÉVRIER / " followed by that year.
        return groups.OrderBy(x => x.Annee).ThenBy(x => x.Mois).Select(x => new MoisCaRow
        {
            Annee = x.Annee,
            MoisNum = x.Mois,
            Mois = $"{MoisFr[x.Mois - 1]} / {x.Annee}",
            CA = x.CA
        }).ToList();
    }

    // CA par jour de la semaine sur la période, ventilé par canal et par organisme.
    public async Task<List<JourCaRow>> GetParJourAsync
        (int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        var q = Ventes(ctx).AsNoTracking().Where(f => f.DateKey >= du && f.DateKey <= au);

        // Loads every sale line in the period into memory, because the channel and organisation
        // splits below are computed with in-memory LINQ.
        var raw = await q
            .Select(f => new { f.JourSemaine, f.NomJourSemaine, f.Canal, f.Org, Montant = f.MontantVente })
            .ToListAsync(ct);

        // Montant facturé par jour, pour distinguer le facturé des BL pas encore facturés.
        var factureMap = (await Ventes(ctx).AsNoTracking()
            .Where(f => f.DateKey >= du && f.DateKey <= au && f.Origine == "Facture")
            .GroupBy(f => f.JourSemaine)
            .Select(g => new { Jour = g.Key, Montant = g.Sum(f => f.MontantVente) })
            .ToListAsync(ct))
            .ToDictionary(x => x.Jour, x => x.Montant);

        // Chifa sales are split into CNAS, CASNOS and the rest, which is reported as military;
        // e.g. conventions 1000, CNAS 600, CASNOS 300 gives 100. The day label comes from the
        // first line of the group, and rows are sorted by total CA, not by weekday.
        var rows = raw.GroupBy(r => r.JourSemaine).Select(g =>
        {
            var caGlobal = g.Sum(x => x.Montant);
            var ventesLibres = g.Where(x => x.Canal == "Libre" || x.Canal == "Preparation").Sum(x => x.Montant);
            var conventions = g.Where(x => x.Canal == "Chifa").Sum(x => x.Montant);
            var casnos = g.Where(x => x.Canal == "Chifa" && x.Org == "CASNOS").Sum(x => x.Montant);
            var cnas = g.Where(x => x.Canal == "Chifa" && x.Org == "CNAS").Sum(x => x.Montant);
            // M.Militaire = Conventions - Cnas - Casnos
            var militaire = conventions - cnas - casnos;
            // A weekday with no invoiced lines counts 0 invoiced, so its whole CA is reported as
            // delivery notes; e.g. CA 500 with 350 invoiced leaves 150.
            var f = factureMap.TryGetValue(g.Key, out var m) ? m : 0m;
            return new JourCaRow
            {
                JourSemaine = g.Key,
                Jour = g.First().NomJourSemaine,
                CaGlobal = caGlobal,
                VentesLibres = ventesLibres,
                Conventions = conventions,
                Cnas = cnas,
                Casnos = casnos,
                Militaire = militaire,
                CaFacture = f,
                CaBl = caGlobal - f // BL non encore facturés
            };
        }).OrderByDescending(r => r.CaGlobal).ToList();

        return rows;
    }

    // CA par heure sur la période — pour le graphique de tendance horaire.
    public async Task<List<HeureCaRow>> GetParHeureAsync
        (int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();

        var raw = await Ventes(ctx).AsNoTracking()
            .Where(f => f.DateKey >= du && f.DateKey <= au)
            .GroupBy(f => f.Heure)
            .Select(g => new { Heure = g.Key, CA = g.Sum(f => f.MontantVente) })
            .ToListAsync(ct);

        // Hours with no sales produce no row; hour 14 is labelled "14:00 à 15:00".
        return raw.OrderBy(x => x.Heure).Select(x => new HeureCaRow
        {
            Heure = x.Heure,
            Tranche = $"{x.Heure}:00 à {x.Heure + 1}:00",
            CA = x.CA
        }).ToList();
    }

    // Ordonnances & tickets en attente pour le CA sur la période — voir InstancesEnAttenteCa.
    public Task<InstancesEnAttenteCa> GetInstancesEnAttenteAsync
        (int du, int au, CancellationToken ct = default) =>
        InstancesEnAttenteCa.LireAsync(_factory, du, au, ct);

    // UG vendues sur la période.
    public Task<UgVendues> GetUgVenduesAsync
        (int du, int au, CancellationToken ct = default) =>
        UgVendues.LireAsync(_factory, du, au, ct);

    /// <summary>
    /// Upper-case French month names, indexed from 0 for January.
    /// </summary>
    private static readonly string[] MoisFr = { "JANVIER", "FÉVRIER", "MARS", "AVRIL", "MAI", "JUIN", "JUILLET", "AOÛT", "SEPTEMBRE", "OCTOBRE", "NOVEMBRE", "DÉCEMBRE" };

    // Entrées (Total) et sorties (Vendu) par fournisseur×mois sur la période
    public async Task<(List<FournisseurCaRow> Lignes, decimal TotalGlobal)> GetParFournisseurAsync
        (int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // Purchases are grouped on their own date key, split by integer division into year (key /
        // 10000) and month (key / 100 % 100).
        var fq = ctx.FaitAchats.AsNoTracking().Where(f => f.DateKey >= du && f.DateKey <= au);

        // Entrées : lots achetés sur la période
        var achats = await fq.GroupBy(f => new { f.FournisseurId, Annee = f.DateKey / 10000, Mois = f.DateKey / 100 % 100 })
            .Select(g => new { g.Key.FournisseurId, g.Key.Annee, g.Key.Mois, Total = g.Sum(f => f.EstAvoir ? -Math.Abs(f.TotalNet) : f.TotalNet) })
            .ToListAsync(ct);
        // Supplier ids come only from purchases, so a supplier that appears only in sales gets no
        // name from the map and falls back to its Guid.
        var fids = achats.Select(a => a.FournisseurId).Distinct().ToList();

        // Sorties : ventes par produit×fournisseur×mois sur la période.
        var ventes = await VentesParFournisseur.LireParMoisAsync(_factory, du, au, ct);

        // Noms des fournisseurs en une requête bornée (pas un Include mémoire)
        var map = await ctx.Fournisseurs.AsNoTracking()
            .Where(x => fids.Contains(x.Id)).Select(x => new { x.Id, x.Nom })
            .ToDictionaryAsync(x => x.Id, x => x.Nom, ct);

        // One row per supplier, year and month, shared by purchases and sales so both amounts land
        // in the same row.
        var lignes = new Dictionary<(Guid F, int An, int Mo), FournisseurCaRow>();

        // Returns the existing row for the key or creates and stores an empty one, so the two
        // loops below can add to it in either order.
        FournisseurCaRow GetLigne(Guid id, int annee, int mois, string nom)
        {
            if (!lignes.TryGetValue((id, annee, mois), out var ligne))
            {
                ligne = new FournisseurCaRow
                {
                    Fournisseur = nom,
                    Annee = annee,
                    MoisNum = mois,
                    Mois = $"{MoisFr[mois - 1]} / {annee}"
                };
                lignes[(id, annee, mois)] = ligne;
            }
            return ligne;
        }

        foreach (var a in achats)
        {
            var nom = map.TryGetValue(a.FournisseurId, out var n) ? n : a.FournisseurId.ToString();
            // Credit notes are made negative with -Math.Abs whatever sign TotalNet has, so they
            // always reduce the purchase total.
            GetLigne(a.FournisseurId, a.Annee, a.Mois, nom).Total += a.Total;
        }

        foreach (var v in ventes)
        {
            var nom = map.TryGetValue(v.FournisseurId, out var n) ? n : v.FournisseurId.ToString();
            // Sales are added to Vendu only; a supplier and month with sales but no purchases gets
            // a row with Total 0.
            GetLigne(v.FournisseurId, v.Annee, v.Mois, nom).Vendu += v.CA;
        }

        // The global total counts purchase totals only, not sales.
        var totalGlobal = lignes.Values.Sum(f => f.Total);

        // Rows are ordered by year and month, then within a month by the larger of purchases and
        // sales, descending.
        return (lignes.Values.OrderBy(f => f.Annee).ThenBy(f => f.MoisNum).ThenByDescending(f => Math.Max(f.Total, f.Vendu)).ToList(), totalGlobal);
    }
}
