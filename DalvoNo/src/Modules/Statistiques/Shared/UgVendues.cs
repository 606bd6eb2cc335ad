/*
 * Reads free-unit (UG) sales from AggVentesAnalyses over a DateKey range, grouped by document
 * origin. It splits revenue and box counts into invoice, BL and other buckets. LireAsync runs one
 * range. LireMoisAsync runs the same query for one month in each requested year and pools the
 * rows. Both hand their rows to Assembler, which does the splitting. Totals, the no-UG flag and
 * display strings are computed on each read from the stored sums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Statistiques.Shared;

/// <summary>
/// UG vendues dans les lignes de sortie (facture / BL) sur une période, par origine.
/// </summary>
public sealed class UgVendues
{
    public const string Mention =
        "Unités gratuites (UG) : on écoule d'abord les UG d'un lot, puis ses boîtes payées.";

    public decimal CaAvecUg { get; init; }
    public decimal CaUgFacture { get; init; }
    public decimal CaUgBl { get; init; }
    public decimal CaUgAutre { get; init; } // origines autres que facture et BL
    public decimal BoitesUgFacture { get; init; }
    public decimal BoitesUgBl { get; init; }
    public decimal BoitesUgAutre { get; init; }

    public decimal CaUg => CaUgFacture + CaUgBl + CaUgAutre;

    /// <summary>Chiffre d'affaires hors unités gratuites.</summary>
    public decimal CaSansUg => CaAvecUg - CaUg;

    public decimal BoitesUg => BoitesUgFacture + BoitesUgBl + BoitesUgAutre;

    /// <summary>Faux si la période n'a aucune UG.</summary>
    public bool AUg => CaUg != 0m || BoitesUg != 0m;

    public string CaAvecUgStr => $"{CaAvecUg:N2}";
    public string CaSansUgStr => $"{CaSansUg:N2}";
    public string CaUgStr => $"{CaUg:N2}";
    public string CaUgFactureStr => $"{CaUgFacture:N2}";
    public string CaUgBlStr => $"{CaUgBl:N2}";
    public string BoitesUgFactureStr => Boites(BoitesUgFacture);
    public string BoitesUgBlStr => Boites(BoitesUgBl);

    /// <summary>Part des UG dans le CA (0–100) — chaîne vide si CA nul.</summary>
    public string PartUgStr => CaAvecUg == 0m ? "" : $"{CaUg / CaAvecUg * 100m:N1} % du CA";

    /// <summary>
    /// Same guard as PartUgStr. Without revenue, the sentence ends right after the DA amount.
    /// </summary>
    public string Detail => $"Sur la période : {Boites(BoitesUg)} vendue(s) sur les UG, soit {CaUg:N2} DA de chiffre d'affaires"
                            + (CaAvecUg == 0m ? "." : $" ({CaUg / CaAvecUg * 100m:N1} % du CA).");

    /// <summary>
    /// "0.##" drops trailing zeros, so 3 prints as "3 boîte(s)" and 2.5 as "2.5 boîte(s)".
    /// </summary>
    private static string Boites(decimal q) => $"{q:0.##} boîte(s)";

    /// <summary>Lecture ponctuelle sur une période — ne retient pas le contexte.</summary>
    public static async Task<UgVendues> LireAsync(Func<DalvoNo.Models.AppDbContext> factory,
        int du, int au, CancellationToken ct = default)
    {
        // The context is disposed when the method returns, so the result carries only the summed
        // figures.
        await using var db = factory();
        var rows = await VentesParOrigineAsync(db, du, au, ct);
        return Assembler(rows);
    }

    /// <summary>Même lecture sur un mois donné, cumulée sur chacune des années demandées.</summary>
    public static async Task<UgVendues> LireMoisAsync(Func<DalvoNo.Models.AppDbContext> factory,
        int mois, IEnumerable<int> annees, CancellationToken ct = default)
    {
        var toutes = new List<ParOrigine>();
        foreach (var annee in annees)
        {
            // Each year opens and disposes its own context, and the queries run one after another.
            await using var db = factory();
            // Day 1 to day 31 covers every month length. For mois 4 the range is annee*10000+401
            // to annee*10000+431.
            var rows = await VentesParOrigineAsync(db,
                annee * 10000 + mois * 100 + 1, annee * 10000 + mois * 100 + 31, ct);
            toutes.AddRange(rows);
        }
        return Assembler(toutes);
    }

    /// <summary>
    /// Grouping and sums run in the database query, giving one row per OrigineDocument value. A
    /// range with no rows yields an empty list.
    /// </summary>
    private static Task<List<ParOrigine>> VentesParOrigineAsync(DalvoNo.Models.AppDbContext db, int du, int au, CancellationToken ct)
        => db.AggVentesAnalyses.AsNoTracking().Where(a => a.DateKey >= du && a.DateKey <= au)
            .GroupBy(a => a.OrigineDocument)
            .Select(g => new ParOrigine { Origine = g.Key, Ca = g.Sum(a => a.CA), CaUg = g.Sum(a => a.CaUg), BoitesUg = g.Sum(a => a.QuantiteUg) })
            .ToListAsync(ct);

    public static UgVendues Assembler(IEnumerable<ParOrigine> lignes)
    {
        // A null input is treated as empty, so every total is zero and AUg is false.
        var l = lignes?.ToList() ?? [];
        return new UgVendues
        {
            CaAvecUg = l.Sum(x => x.Ca),
            CaUgFacture = Somme(l, x => x.Origine == "Facture", x => x.CaUg),
            CaUgBl = Somme(l, x => x.Origine == "BL", x => x.CaUg),
            CaUgAutre = Somme(l, x => x.Origine != "Facture" && x.Origine != "BL", x => x.CaUg),
            BoitesUgFacture = Somme(l, x => x.Origine == "Facture", x => x.BoitesUg),
            BoitesUgBl = Somme(l, x => x.Origine == "BL", x => x.BoitesUg),
            BoitesUgAutre = Somme(l, x => x.Origine != "Facture" && x.Origine != "BL", x => x.BoitesUg),
        };
    }

    private static decimal Somme(List<ParOrigine> l, Func<ParOrigine, bool> f, Func<ParOrigine, decimal> v)
        => l.Where(f).Sum(v);

    public sealed class ParOrigine
    {
        public string Origine { get; set; }
        public decimal Ca { get; set; }
        public decimal CaUg { get; set; }
        public decimal BoitesUg { get; set; }
    }
}
