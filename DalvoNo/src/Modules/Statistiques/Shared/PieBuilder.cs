/*
 * Turns labelled amounts into pie-chart data ready for binding. Build drops values that are zero
 * or negative and sorts the rest largest first. It then gives each one its share of the total, a
 * frozen brush taken in turn from a fixed color list, and a frozen path geometry. ArcPath writes
 * the path markup for one wedge inside a 320-unit square, with its center at 160,160 and a radius
 * of 150. Wedges start at the top and run clockwise. PieSlice holds one wedge and PieChartData
 * groups the wedges under a title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace DalvoNo.Modules.Statistiques.Shared;

/// <summary>Tranche de camembert (géométrie + libellé + proportion).</summary>
public class PieSlice
{
    public Geometry Geometry { get; set; } = null!;
    public Brush Fill { get; set; } = null!;
    public string Label { get; set; } = null!;
    public decimal Valeur { get; set; }
    /// <summary>Pourcentage 0..100.</summary>
    public double Pourcent { get; set; }

    public string ValeurStr => $"{Valeur:N2}";
    public string PourcentStr => $"{Pourcent:0.#} %";
}

/// <summary>Données d'un camembert prêtes à binder (via ItemsControl).</summary>
public class PieChartData
{
    public string Titre { get; set; } = null!;
    public List<PieSlice> Slices { get; set; } = new();
    /// <summary>
    /// False when Slices is null or empty, which is what Build returns when every input value is
    /// zero or negative.
    /// </summary>
    public bool HasData => Slices != null && Slices.Count > 0;
}

/// <summary>
/// Calcule la géométrie SVG (PathFigure) des tranches d'un camembert.
/// Géométries gelées et construites une fois au load — pas de recalcul à la liaison.
/// </summary>
public static class PieBuilder
{
    /// <summary>
    /// Colors are assigned by rank after sorting and wrap around, so the 21st slice reuses the
    /// first color.
    /// </summary>
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0x60,0xA5,0xFA), Color.FromRgb(0xF9,0x73,0x16), Color.FromRgb(0x34,0xD3,0x99),
        Color.FromRgb(0xF4,0x72,0xB6), Color.FromRgb(0xA7,0x8B,0xFA), Color.FromRgb(0xFB,0xBF,0x24),
        Color.FromRgb(0x22,0xD3,0xEE), Color.FromRgb(0xEF,0x44,0x44), Color.FromRgb(0x84,0xCC,0x16),
        Color.FromRgb(0x14,0xB8,0xA6), Color.FromRgb(0xA3,0xE6,0x35), Color.FromRgb(0xFC,0xA5,0xA5),
        Color.FromRgb(0x93,0xC5,0xFD), Color.FromRgb(0xFD,0xBA,0x74), Color.FromRgb(0x6E,0xE7,0xB7),
        Color.FromRgb(0xF0,0xAB,0xFC), Color.FromRgb(0xC4,0xB5,0xFD), Color.FromRgb(0xFD,0xE0,0x47),
        Color.FromRgb(0x67,0xE8,0xF9), Color.FromRgb(0xBE,0xF2,0x64),
    ];

    public static PieChartData Build(string titre, IEnumerable<(string Label, decimal Valeur)> data)
    {
        // Removing non-positive values keeps total above zero whenever the list is not empty.
        var list = data.Where(x => x.Valeur > 0).OrderByDescending(x => x.Valeur).ToList();
        decimal total = list.Sum(x => x.Valeur);
        // Screen y grows downward, so -90 degrees points straight up and increasing angles move
        // clockwise.
        double angle = -90; // démarre en haut
        var slices = new List<PieSlice>();
        for (int i = 0; i < list.Count; i++)
        {
            // Example: values 300 and 100 give a total of 400 and fractions 0.75 and 0.25. The
            // first wedge spans -90 to 180 degrees and the second spans 180 to 270.
            double frac = total > 0 ? (double)(list[i].Valeur / total) : 0;
            double start = angle;
            double end = angle + frac * 360;
            var fill = new SolidColorBrush(Palette[i % Palette.Length]);
            // Frozen brushes and geometries are read-only and can be used from a thread other than
            // the one that built them.
            fill.Freeze();
            // A lone slice is forced to a full disk, because an arc whose start and end points
            // coincide draws nothing.
            var geom = Geometry.Parse(ArcPath(160, 160, 150, start, end, list.Count == 1));
            geom.Freeze();
            slices.Add(new PieSlice
            {
                Geometry = geom,
                Fill = fill,
                Label = list[i].Label,
                Valeur = list[i].Valeur,
                Pourcent = frac * 100
            });
            // Each wedge starts where the previous one ended, so the wedges tile the circle
            // without gaps.
            angle = end;
        }
        return new PieChartData { Titre = titre, Slices = slices };
    }

    private static string ArcPath(double cx, double cy, double r, double a0Deg, double a1Deg, bool full)
    {
        // Invariant culture keeps the dot as the decimal separator. A comma would clash with the
        // comma between x and y in the path text.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // A full turn cannot be one arc, so the circle is drawn as two half-arcs: left point to
        // right point, then back. The threshold absorbs rounding.
        if (full || a1Deg - a0Deg >= 359.999)
        {
            double x0 = cx - r, x1 = cx + r;
            return string.Format(inv, "M {0},{1} A {2},{2} 0 1 1 {3},{1} A {2},{2} 0 1 1 {0},{1} Z", x0, cy, r, x1);
        }
        double a0 = a0Deg * Math.PI / 180, a1 = a1Deg * Math.PI / 180;
        double x0d = cx + r * Math.Cos(a0), y0d = cy + r * Math.Sin(a0);
        double x1d = cx + r * Math.Cos(a1), y1d = cy + r * Math.Sin(a1);
        // The large-arc flag is needed once a wedge passes 180 degrees; a 270-degree wedge gives
        // 1. Sweep flag 1 draws clockwise on screen.
        int large = a1Deg - a0Deg > 180 ? 1 : 0;
        // Move to the center, draw a line out to the start point on the rim, arc to the end point,
        // then close back to the center.
        return string.Format(inv, "M {0},{1} L {2},{3} A {4},{4} 0 {5} 1 {6},{7} Z",
            cx, cy, x0d, y0d, r, large, x1d, y1d);
    }
}
