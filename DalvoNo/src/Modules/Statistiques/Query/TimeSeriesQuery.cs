/*
 * Builds a time series of a sales measure from the sales fact table joined to the date table,
 * bucketed by day, ISO week, month, quarter or year. ExecuteAsync (optional channel and category
 * filters) and ExecuteEmployeAsync (one employee) each narrow the rows to an inclusive DateKey
 * range and keep one chosen value per row. AggregateAsync then groups and sums the rows in the
 * database. Build orders the buckets by a chronological key and adds totals. LibellesCalendaires
 * supplies the keys and axis labels, and each call opens and disposes its own context.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.Query;

/// <summary>
/// Clé de regroupement et libellé d'axe X à partir des attributs calendaires
/// (jour/semaine ISO/mois/trimestre/année) d'une ligne de calendrier.
/// </summary>
internal static class LibellesCalendaires
{
    /// <summary>
    /// Année ISO déduite de l'année calendaire, du mois et de la semaine ISO :
    /// janvier en semaine 52/53 appartient à l'année précédente, décembre en semaine 1 à l'année suivante.
    /// </summary>
    public static int AnneeIso(int annee, int mois, int semaineIso)
    {
        // A January date in ISO week 52 or 53 falls in the previous ISO year, and a December date
        // in ISO week 1 falls in the next one.
        if (mois == 1 && semaineIso >= 52) return annee - 1;
        if (mois == 12 && semaineIso == 1) return annee + 1;
        return annee;
    }

    /// <summary>
    /// Keys sort in time order within a granularity: June 2020 gives 202006, week 5 of 2020 gives
    /// 202005, the third quarter of 2020 gives 20203. For Semaine, the year passed in is the ISO
    /// year.
    /// </summary>
    public static int Cle(Granularite gran, int annee, int trimestre, int mois, int semaineIso, int dateKey) => gran switch
    {
        Granularite.Jour => dateKey,
        Granularite.Semaine => annee * 100 + semaineIso,
        Granularite.Mois => annee * 100 + mois,
        Granularite.Trimestre => annee * 10 + trimestre,
        Granularite.Annee => annee,
        _ => dateKey,
    };

    /// <summary>
    /// Indexed by month minus one, so index 0 is January.
    /// </summary>
    private static readonly string[] MoisFr =
        ["Janvier", "Février", "Mars", "Avril", "Mai", "Juin", "Juillet", "Août", "Septembre", "Octobre", "Novembre", "Décembre"];

    /// <summary>
    /// Jour reads the day from the last two digits of dateKey and the month from the two before
    /// them, so 20200615 gives "15/06". A month outside 1 to 12 prints as its number, and Annee or
    /// any other value prints only the year.
    /// </summary>
    public static string Label(Granularite gran, int annee, int trimestre, int mois, int semaineIso, int dateKey) => gran switch
    {
        Granularite.Jour => $"{dateKey % 100:00}/{(dateKey / 100) % 100:00}",
        Granularite.Semaine => $"S{semaineIso:00} {annee}",
        Granularite.Mois => $"{(mois is >= 1 and <= 12 ? MoisFr[mois - 1] : mois.ToString(System.Globalization.CultureInfo.InvariantCulture))} {annee}",
        Granularite.Trimestre => $"T{trimestre} {annee}",
        _ => annee.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}

/// <summary>Un point d'une série (axe X temporel).</summary>
public class SeriePoint
{
    public int Cle { get; set; }                 // clé de tri chronologique (dépend de la granularité)
    public string Label { get; set; }            // libellé d'axe X ("S05 2020", "Juin 2020"…)
    public decimal Valeur { get; set; }
    public double BarWidth { get; set; }
    public double Pct { get; set; }
}

/// <summary>
/// One named series with its points in key order; Total, Min, Max and Moyenne stay 0 when there are
/// no points.
/// </summary>
public class SerieResultat
{
    public string Nom { get; set; }
    public List<SeriePoint> Points { get; set; } = [];
    public decimal Total { get; set; }
    public decimal Min { get; set; }
    public decimal Max { get; set; }
    public decimal Moyenne { get; set; }
}

/// <summary>Ligne du tableau de comparaison.</summary>
public class LigneComparaison
{
    public string Label { get; set; }
    public decimal[] Valeurs { get; set; }
    public decimal Delta { get; set; }
    public decimal DeltaPct { get; set; }
}

public class TableauComparaison
{
    public List<string> NomsSeries { get; set; } = [];
    public List<LigneComparaison> Lignes { get; set; } = [];
}

public class TimeSeriesQuery
{
    /// <summary>
    /// Calendar attributes of one sale plus the single measure value picked for the query, still in
    /// the database query.
    /// </summary>
    private sealed class MesureRow
    {
        public int Annee { get; set; }
        public int AnneeISO { get; set; }
        public int Trimestre { get; set; }
        public int Mois { get; set; }
        public int SemaineISO { get; set; }
        public int JourSemaine { get; set; }
        public int RangJourSemaineDansMois { get; set; }
        public int DateKey { get; set; }
        public decimal Valeur { get; set; }
    }

    /// <summary>
    /// One summed bucket; only the fields its granularity groups on are set, and the rest stay 0,
    /// which is what Cle and Label expect.
    /// </summary>
    private sealed class GroupRow
    {
        public int Annee, Trimestre, Mois, SemaineISO, DateKey;
        public decimal Valeur;
    }

    /// <summary>
    /// Called once per Execute call; the resulting context is disposed when that call returns.
    /// </summary>
    private readonly Func<AppDbContext> _factory;

    public TimeSeriesQuery(Func<AppDbContext> dbContextFactory) =>
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

    private sealed class LigneSerie
    {
        public string Canal { get; set; }
        public string CategorieProduit { get; set; }
        public int? EmployeId { get; set; }
        public int DateKey { get; set; }
        public int Annee { get; set; }
        public int AnneeISO { get; set; }
        public int Trimestre { get; set; }
        public int Mois { get; set; }
        public int SemaineISO { get; set; }
        public int JourSemaine { get; set; }
        public int RangJourSemaineDansMois { get; set; }
        public decimal Ca { get; set; }
        public decimal Marge { get; set; }
        public decimal Quantite { get; set; }
    }

    /// <summary>
    /// The inner join drops any sale whose DateKey has no matching date row. Nothing runs here:
    /// callers add filters to this query before it is sent.
    /// </summary>
    private static IQueryable<LigneSerie> Lignes(AppDbContext db) =>
        from f in db.FaitVentes.AsNoTracking()
        join d in db.DimDates.AsNoTracking() on f.DateKey equals d.DateKey
        select new LigneSerie
        {
            // The AnneeISO expression applies the same rule as LibellesCalendaires.AnneeIso,
            // written inline inside the query.
            Canal = f.Canal, CategorieProduit = f.CategorieProduit, EmployeId = f.EmployeId, DateKey = f.DateKey,
            Annee = d.Annee, Trimestre = d.Trimestre, Mois = d.Mois, SemaineISO = d.SemaineISO,
            AnneeISO = d.Mois == 1 && d.SemaineISO >= 52 ? d.Annee - 1 : d.Mois == 12 && d.SemaineISO == 1 ? d.Annee + 1 : d.Annee,
            JourSemaine = d.JourSemaine, RangJourSemaineDansMois = d.RangJourSemaineDansMois,
            Ca = f.MontantNet, Marge = f.Marge, Quantite = f.Quantite,
        };

    /// <summary>
    /// Quantity sums the quantities, margin measures the margin, and CA the net amount. A null
    /// filter means no filter, while an empty string still filters on an empty value.
    /// </summary>
    public async Task<SerieResultat> ExecuteAsync(Mesure mesure, Granularite gran, int duDateKey, int auDateKey,
        string nom, string? canalFiltre = null, string? categorieFiltre = null, CancellationToken ct = default)
    {
        await using var db = _factory();
        var src = Lignes(db);
        // The filters and the date range are combined into one query, so they are all applied by
        // the database.
        if (canalFiltre != null) src = src.Where(x => x.Canal == canalFiltre);
        if (categorieFiltre != null) src = src.Where(x => x.CategorieProduit == categorieFiltre);

        // Both ends of the range are included; if duDateKey is greater than auDateKey no row
        // matches and the series is empty.
        var rows = src
            .Where(x => x.DateKey >= duDateKey && x.DateKey <= auDateKey)
            .Select(x => new MesureRow
            {
                Annee = x.Annee, AnneeISO = x.AnneeISO, Trimestre = x.Trimestre, Mois = x.Mois,
                SemaineISO = x.SemaineISO, JourSemaine = x.JourSemaine, RangJourSemaineDansMois = x.RangJourSemaineDansMois,
                DateKey = x.DateKey,
                Valeur = mesure == Mesure.Quantite ? x.Quantite : mesure == Mesure.CA ? x.Ca : x.Marge,
            });

        // The query runs here, while db is still open; it must be materialized before the method
        // returns and disposes the context.
        var groups = await AggregateAsync(rows, gran, ct);

        return TimeSeriesQuery.Build(nom, gran, groups);
    }

    /// <summary>
    /// Ca sums the net amount, and every other measure sums the margin.
    /// </summary>
    public async Task<SerieResultat> ExecuteEmployeAsync(Mesure mesure, Granularite gran, int duDateKey, int auDateKey,
        int employeId, string nom, CancellationToken ct = default)
    {
        await using AppDbContext db = _factory();
        // Sales whose EmployeId is null never match.
        var src = Lignes(db)
            .Where(x => x.EmployeId == employeId);

        var rows = src
            .Where(x => x.DateKey >= duDateKey && x.DateKey <= auDateKey)
            .Select(x => new MesureRow
            {
                Annee = x.Annee, AnneeISO = x.AnneeISO, Trimestre = x.Trimestre, Mois = x.Mois,
                SemaineISO = x.SemaineISO, JourSemaine = x.JourSemaine, RangJourSemaineDansMois = x.RangJourSemaineDansMois,
                DateKey = x.DateKey,
                Valeur = mesure == Mesure.Ca ? x.Ca : x.Marge,
            });

        // Groups and sums the same way as ExecuteAsync.
        var groups = await AggregateAsync(rows, gran, ct);
        return Build(nom, gran, groups);
    }

    private static async Task<List<GroupRow>> AggregateAsync(IQueryable<MesureRow> rows, Granularite gran, CancellationToken ct)
    {
        // Semaine groups on the ISO year, so a week that spans New Year stays one bucket: 30
        // December 2024 and 2 January 2025 both go to week 1 of 2025. Any unlisted granularity
        // falls back to days.
        IQueryable<GroupRow> projection = gran switch
        {
            Granularite.Jour => rows.GroupBy(x => x.DateKey)
                .Select(grp => new GroupRow { DateKey = grp.Key, Valeur = grp.Sum(x => x.Valeur) }),
            Granularite.Semaine => rows.GroupBy(x => new { x.AnneeISO, x.SemaineISO })
                .Select(grp => new GroupRow { Annee = grp.Key.AnneeISO, SemaineISO = grp.Key.SemaineISO, Valeur = grp.Sum(x => x.Valeur) }),
            Granularite.Mois => rows.GroupBy(x => new { x.Annee, x.Mois })
                .Select(grp => new GroupRow { Annee = grp.Key.Annee, Mois = grp.Key.Mois, Valeur = grp.Sum(x => x.Valeur) }),
            Granularite.Trimestre => rows.GroupBy(x => new { x.Annee, x.Trimestre })
                .Select(grp => new GroupRow { Annee = grp.Key.Annee, Trimestre = grp.Key.Trimestre, Valeur = grp.Sum(x => x.Valeur) }),
            Granularite.Annee => rows.GroupBy(x => x.Annee)
                .Select(grp => new GroupRow { Annee = grp.Key, Valeur = grp.Sum(x => x.Valeur) }),
            _ => rows.GroupBy(x => x.DateKey)
                .Select(grp => new GroupRow { DateKey = grp.Key, Valeur = grp.Sum(x => x.Valeur) }),
        };

        // This is the only database round trip for a series.
        return await projection.ToListAsync(ct);
    }

    private static SerieResultat Build(string nom, Granularite gran, List<GroupRow> groups)
    {
        // Order comes from the key computed here, in memory, not from the database, so grouping
        // output order does not matter.
        var points = groups
            .Select(g => new SeriePoint { Cle = Cle(gran, g), Label = Label(gran, g), Valeur = g.Valeur })
            .OrderBy(p => p.Cle).ToList();

        var res = new SerieResultat { Nom = nom, Points = points };
        // Buckets with no sales are absent rather than zero, so Moyenne is the mean over existing
        // buckets: values 10, 20 and 30 give Total 60 and Moyenne 20.
        if (points.Count > 0)
        {
            res.Total = points.Sum(p => p.Valeur);
            res.Min = points.Min(p => p.Valeur);
            res.Max = points.Max(p => p.Valeur);
            res.Moyenne = res.Total / points.Count;
        }
        return res;
    }

    /// <summary>
    /// Fields left at 0 for other granularities are ignored by LibellesCalendaires.Cle.
    /// </summary>
    private static int Cle(Granularite gran, GroupRow g) => LibellesCalendaires.Cle(gran, g.Annee, g.Trimestre, g.Mois, g.SemaineISO, g.DateKey);

    /// <summary>
    /// Uses the same fields as Cle, so each label matches its key.
    /// </summary>
    private static string Label(Granularite gran, GroupRow g) => LibellesCalendaires.Label(gran, g.Annee, g.Trimestre, g.Mois, g.SemaineISO, g.DateKey);
}
