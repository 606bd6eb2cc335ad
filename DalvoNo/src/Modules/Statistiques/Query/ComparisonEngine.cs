/*
 * Turns SerieResultat series into comparison views and bar data. AppliquerAffichage either returns
 * the input series itself or a deep copy that is rebased to 100 or turned into running totals,
 * with the copy's summary figures recomputed. Aligner sorts each series' points by key in place.
 * ConstruireTableau merges every series on its keys into rows, each carrying a delta between the
 * last series and a reference series. Scale and ScaleAndPct write bar widths and percentages
 * straight onto the points they are given.
 */
namespace DalvoNo.Modules.Statistiques.Query
{
    public static class ComparisonEngine
    {
        public static SerieResultat? AppliquerAffichage(SerieResultat? s, Affichage mode)
        {
            if (s is null) return null;
            switch (mode)
            {
                case Affichage.Base100:
                {
                    // The base is the first nonzero value, so leading zeros cannot cause a
                    // division by zero. For example, points 0, 50 and 75 give base 50, and the
                    // results are 0, 100 and 150. If every value is zero, every point becomes 0.
                    var baseVal = s.Points.FirstOrDefault(p => p.Valeur != 0)?.Valeur ?? 0m;
                    // The work is done on a copy so the caller's series keeps its raw values.
                    var r = Clone(s);
                    foreach (var p in r.Points)
                        p.Valeur = baseVal != 0 ? p.Valeur / baseVal * 100m : 0m;
                    RecomputeStats(r);
                    return r;
                }
                case Affichage.Cumule:
                {
                    var r = Clone(s);
                    decimal run = 0;
                    // Values 10, 20 and -5 become 10, 30 and 25.
                    foreach (var p in r.Points) { run += p.Valeur; p.Valeur = run; }
                    if (r.Points.Count > 0)
                    {
                        // Total is the final running sum, which equals the sum of the raw values.
                        // Min and Max are taken over the cumulated points, while Moyenne is that
                        // sum divided by the count, which is the mean of the raw values.
                        r.Total = run;
                        r.Min = r.Points.Min(p => p.Valeur);
                        r.Max = r.Points.Max(p => p.Valeur);
                        r.Moyenne = r.Total / r.Points.Count;
                    }
                    else { r.Total = r.Min = r.Max = r.Moyenne = 0; }
                    return r;
                }
                default:
                    // Any other mode returns the same instance rather than a copy, so later
                    // changes to the result also change the caller's series.
                    return s;
            }
        }

        public static List<SerieResultat> Aligner(List<SerieResultat>? series, Alignement a)
        {
            // A null input yields a new empty list.
            series ??= new();
            // Only ParClé reorders. The sorted list replaces Points on the caller's own series
            // objects, so the caller sees the new order.
            if (a == Alignement.ParClé)
                foreach (var s in series)
                    s.Points = s.Points.OrderBy(p => p.Cle).ToList();
            return series;
        }

        public static TableauComparaison ConstruireTableau(List<SerieResultat>? series, int referenceIndex = 0)
        {
            var tab = new TableauComparaison();
            if (series is null || series.Count == 0) return tab;
            tab.NomsSeries = series.Select(s => s.Nom).ToList();

            // A reference index outside the list falls back to the first series.
            int refIdx = referenceIndex >= 0 && referenceIndex < series.Count ? referenceIndex : 0;
            int lastIdx = series.Count - 1;

            // Points that share a key within one series are summed into a single value for that
            // key.
            var dicts = series
                .Select(s => s.Points.GroupBy(p => p.Cle).ToDictionary(g => g.Key, g => g.Sum(p => p.Valeur)))
                .ToList();

            // For each key, the first label met wins, in series order.
            var labels = new Dictionary<int, string>();
            foreach (var s in series)
                foreach (var p in s.Points)
                    if (!labels.ContainsKey(p.Cle)) labels[p.Cle] = p.Label;

            // There is one row per distinct key across all series, in ascending key order. A
            // series that lacks a key contributes 0 for it.
            foreach (int cle in series.SelectMany(s => s.Points.Select(p => p.Cle)).Distinct().OrderBy(c => c).ToList())
            {
                var valeurs = new decimal[series.Count];
                for (int i = 0; i < series.Count; i++)
                    valeurs[i] = dicts[i].TryGetValue(cle, out var v) ? v : 0m;

                decimal refV = valeurs[refIdx];
                // With a reference value of 200 and a last value of 250, delta is 50 and DeltaPct
                // is 25. When the reference is also the last series, delta is 0. A reference value
                // of 0 gives a DeltaPct of 0.
                decimal delta = valeurs[lastIdx] - refV;
                decimal deltaPct = refV != 0 ? delta / refV * 100m : 0m;

                tab.Lignes.Add(new LigneComparaison
                {
                    Label = labels.TryGetValue(cle, out var lbl) ? lbl : cle.ToString(),
                    Valeurs = valeurs,
                    Delta = delta,
                    DeltaPct = deltaPct,
                });
            }
            return tab;
        }

        public static void Scale(IReadOnlyList<SeriePoint>? pts, double maxPx = 160)
        {
            if (pts is null || pts.Count == 0) return;
            // Widths are proportional to the largest value: with max 80 and maxPx 160, a value of
            // 20 gets width 40. If max is 0 or less, every width is 0.
            double max = pts.Max(p => (double)p.Valeur);
            foreach (var p in pts)
                p.BarWidth = max > 0 ? (double)p.Valeur / max * maxPx : 0;
        }

        public static void ScaleAndPct(IReadOnlyList<SeriePoint>? pts, double total = 0, double maxPx = 160)
        {
            if (pts is null || pts.Count == 0) return;
            double max = pts.Max(p => (double)p.Valeur);
            // A positive total argument is used as given; otherwise the points' own sum is used.
            // For example, values 30 and 70 give 30% and 70%.
            double tot = total > 0 ? total : pts.Sum(p => (double)p.Valeur);
            foreach (var p in pts)
            {
                p.BarWidth = max > 0 ? (double)p.Valeur / max * maxPx : 0;
                p.Pct = tot > 0 ? (double)p.Valeur / tot * 100 : 0;
            }
        }

        /// <summary>
        /// Each point is copied into a new object, so changing the clone never touches the source
        /// points.
        /// </summary>
        private static SerieResultat Clone(SerieResultat s) => new()
        {
            Nom = s.Nom,
            Total = s.Total,
            Min = s.Min,
            Max = s.Max,
            Moyenne = s.Moyenne,
            Points = s.Points.Select(p => new SeriePoint
            {
                Cle = p.Cle,
                Label = p.Label,
                Valeur = p.Valeur,
                BarWidth = p.BarWidth,
                Pct = p.Pct,
            }).ToList(),
        };

        private static void RecomputeStats(SerieResultat s)
        {
            // An empty series gets all figures set to 0, because Min and Max would throw on an
            // empty sequence and the mean would divide by zero.
            if (s.Points.Count == 0) { s.Total = s.Min = s.Max = s.Moyenne = 0; return; }
            s.Total = s.Points.Sum(p => p.Valeur);
            s.Min = s.Points.Min(p => p.Valeur);
            s.Max = s.Points.Max(p => p.Valeur);
            s.Moyenne = s.Total / s.Points.Count;
        }
    }
}
