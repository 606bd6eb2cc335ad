using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.Controles;

/// <summary>
/// Lectures des contrôles : anomalies détectées dans les données et complétude des statistiques.
/// </summary>
public class ControlesRepository
{
    /// <summary>
    /// The factory is called once per query method, so each read gets its own context and the two
    /// reads in the view model can run in parallel without sharing one.
    /// </summary>
    private readonly Func<AppDbContext> _factory;
    public ControlesRepository(Func<AppDbContext> dbContextFactory)
        => _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

    /// <summary>Détecte les anomalies des données de caisse, de stock et de vente.</summary>
    public async Task<List<Anomalie>> GetAnomaliesAsync(CancellationToken ct = default)
    {
        using var db = _factory();
        // Five-minute timeout: the scans below read every sale line and every closed session.
        db.Database.SetCommandTimeout(5 * 60);

        // Falls back to 500 when the setting row is absent; the threshold is compared to the
        // absolute gap, so a shortage and a surplus of the same size both count.
        var seuilCaisse = await db.Parametres.AsNoTracking()
            .Select(p => (decimal?)p.ToleranceEcartCaisse).FirstOrDefaultAsync(ct) ?? 500m;
        var today = DateTime.Today;

        var liste = new List<Anomalie>();

        // 1) Écarts de caisse importants sur les sessions clôturées.
        var ecarts = await db.Set<SessionSet>().AsNoTracking()
            .Where(c => c.DateCloture != null)
            .Select(c => c.MontantDifference)
            .ToListAsync(ct);
        var nbSess = 0; var mSomme = 0m;
        foreach (var e in ecarts)
        {
            var abs = Math.Abs(e);
            // A gap equal to the threshold counts: 500 with a threshold of 500 is reported.
            if (abs < seuilCaisse) continue;
            // Signed sum: shortages and surpluses offset, e.g. -700 and +600 give -100, which the
            // summary reads as the net direction.
            nbSess++; mSomme += e;
        }
        if (nbSess > 0)
            liste.Add(new Anomalie(
                ControlesSynthese.TypeEcartCaisse, "Haute", nbSess, mSomme));

        // 2) Stock encore présent sur lots périmés
        int nbLots = 0; decimal mLots = 0m;
        foreach (var l in await db.Stock.AsNoTracking()
            .Where(l => l.LigneEntreeSet!.Expiration < today && l.Qte > 0)
            .Select(l => new { l.Qte, l.LigneEntreeSet!.Net })
            .ToListAsync(ct))
        { nbLots++; mLots += l.Qte * l.Net; }
        if (nbLots > 0)
            liste.Add(new Anomalie("Lots périmés en stock", "Haute", nbLots, mLots));

        // 3) Ventes à perte
        var margeNeg = 0; var mp = 0m;
        // Lines with a purchase price of zero are excluded. The amount is negative, e.g. 3 × (80 −
        // 100) = −60.
        foreach (var lc in await db.LigneSorties.AsNoTracking()
            .Where(l => l.PrixAchat != 0 && l.PrixVente < l.PrixAchat)
            .Select(l => new { Q = l.Qte, Pv = l.PrixVente, Pa = l.PrixAchat })
            .ToListAsync(ct))
        { margeNeg++; mp += lc.Q * (lc.Pv - lc.Pa); }
        if (margeNeg > 0)
            liste.Add(new Anomalie(
                ControlesSynthese.TypeMargeNegative, "Haute", margeNeg, mp));

        // 4) Produits vendus non classés
        var nbNc = await db.FaitVentes.AsNoTracking()
            .Where(f => f.CategorieProduit == "Inconnu").Select(f => f.ProduitId).Distinct().CountAsync(ct);
        if (nbNc > 0)
            liste.Add(new Anomalie(
                ControlesSynthese.TypeNonClasse, "Moyenne", nbNc, 0m));

        // 5) Jours à CA aberrant : > 5 × médiane
        var joursTous = await db.AggVentesJours.AsNoTracking()
            .GroupBy(l => l.DateKey)
            .Select(g => g.Sum(r => r.CA))
            .ToListAsync(ct);
        // Fewer than five selling days gives too small a base for a median, so the check is
        // skipped.
        if (joursTous.Count >= 5)
        {
            var sorted = joursTous.OrderBy(v => v).ToList();
            // Even count: mean of the two middle days, e.g. 100, 200, 300, 400, 500, 600 gives
            // 350, and only days above 1750 are flagged.
            var mediane = sorted.Count % 2 == 1
                ? sorted[sorted.Count / 2]
                : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2m;
            var nb = 0; var m = 0m;
            foreach (var v in joursTous.Where(v => v > mediane * 5m))
            { nb++; m += v; }
            if (nb > 0)
                liste.Add(new Anomalie(
                    "Jour à CA aberrant", "Basse", nb, m));
        }

        return liste;
    }

    /// <summary>
    /// Indique sur quoi reposent les analyses : étendue couverte, ventes sans vendeur,
    /// sessions non clôturées et couverture du classement des produits.
    /// </summary>
    public async Task<Completude> GetCompletudeAsync(CancellationToken ct = default)
    {
        using var db = _factory();
        db.Database.SetCommandTimeout(5 * 60);

        var c = new Completude();

        // Étendue des ventes : jours distincts + première / dernière date
        var distinctJours = (await db.AggVentesJours.AsNoTracking()
            .Select(l => l.DateKey)
            .Distinct()
            .ToListAsync(ct)).ConvertAll(k => new DateTime(k / 10000, k / 100 % 100, k % 100));

        // With no sales, PremiereVente and DerniereVente stay unset and the summary shows a dash.
        c.NbJoursAvecVentes = distinctJours.Count;
        if (c.NbJoursAvecVentes > 0)
        {
            var min = distinctJours.Min();
            var max = distinctJours.Max();
            // This dd/MM/yyyy format is parsed back in ControlesSynthese; both must change
            // together.
            c.PremiereVente    = min.ToString("dd/MM/yyyy");
            c.DerniereVente    = max.ToString("dd/MM/yyyy");
        }

        // Produits vendus sans classification
        var nbNc = await db.FaitVentes.AsNoTracking()
            .Where(f => f.CategorieProduit == "Inconnu").Select(f => f.ProduitId).Distinct().CountAsync(ct);
        c.NbProduitsNonClasses = nbNc;

        // Ventes sans vendeur : toutes les statistiques par employé les ignorent
        c.NbVentesSansEmploye = await db.FaitVentes.AsNoTracking()
            .Where(l => l.EmployeId == null).Select(l => l.SortieId).Distinct().CountAsync(ct);

        // Sessions de caisse : une session non clôturée d'un jour passé fausse la trésorerie
        var aujourdHui = DateTime.Today;
        c.NbSessionsNonCloturees = await db.Set<SessionSet>().AsNoTracking()
            .CountAsync(s => s.DateCloture == null && s.DateOuverture < aujourdHui, ct);

        return c;
    }

    /// <summary>
    /// Splits a yyyyMMdd integer, e.g. 20240315 gives 15/03/2024.
    /// </summary>
    private static string FormatDateKey(int key)
    {
        var d = key % 100;
        var m = (key / 100) % 100;
        var y = key / 10000;
        return $"{d:00}/{m:00}/{y:0000}";
    }
}
