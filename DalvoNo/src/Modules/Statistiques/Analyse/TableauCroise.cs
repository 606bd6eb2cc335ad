/*
 * Turns query-cube results into row objects for WPF grids: a rows × columns grid with row totals,
 * a component list, grouped breakdowns and a time series. The methods are independent and
 * stateless. Each method sizes BarWidth against either the largest absolute value or the sum of
 * absolute values in its input, and returns 0 when that reference is zero, so empty or all-zero
 * input never divides.
 */
namespace DalvoNo.Modules.Statistiques.Analyse;

/// <summary>Met le cube en forme pour des DataGrid WPF : grille lignes × colonnes + composition.</summary>
internal static class TableauCroise
{
    public static List<LigneCroisee> Lignes(
        IReadOnlyList<string> lignes, IReadOnlyList<string> colonnes,
        IReadOnlyList<DalvoNo.Modules.Statistiques.Query.CelluleCube> cellules)
    {
        // Each (row, column) pair must occur at most once, because ToDictionary throws on a
        // duplicate key.
        var index = cellules.ToDictionary(c => (c.Ligne, c.Colonne), c => c.Valeur);
        var max = cellules.Count > 0 ? cellules.Max(c => Math.Abs(c.Valeur)) : 0m;

        return lignes.Select(l =>
        {
            var cells = colonnes.Select(c =>
            {
                var existe = index.TryGetValue((l, c), out var v);
                // A pair with no cube cell gets value 0 and is marked Vide. The bar is scaled to
                // the largest absolute cell: with max 200, a cell of -50 gets 50/200 × 60 = 15.
                return new CelluleCroisee
                {
                    Valeur = existe ? v : 0m,
                    Vide = !existe,
                    BarWidth = max > 0 && existe ? (double)(Math.Abs(v) / max) * 60d : 0,
                };
            }).ToList();
            // The row total adds every cell, and empty cells add 0, so missing pairs leave the
            // total unchanged.
            return new LigneCroisee { Entete = l, Cellules = cells, Total = cells.Sum(c => c.Valeur) };
        }).ToList();
    }

    public static List<ComposanteRow> Composantes(IReadOnlyList<DalvoNo.Modules.Statistiques.Query.ComposanteCube> composantes)
    {
        // Shares use absolute amounts. For amounts 30, -10 and 60 the total is 100, so the shares
        // are 30, 10 and 60 % and the bars are 72, 24 and 144.
        var total = composantes.Sum(c => Math.Abs(c.Montant));
        return composantes.Select(c => new ComposanteRow
        {
            Nom = c.Nom,
            Montant = c.Montant,
            Pourcent = total > 0 ? (double)(Math.Abs(c.Montant) / total) * 100d : 0,
            BarWidth = total > 0 ? (double)(Math.Abs(c.Montant) / total) * 240d : 0,
        }).ToList();
    }

    public static List<VentilationRow> Ventilations(IReadOnlyList<DalvoNo.Modules.Statistiques.Query.VentilationCube> ventilations)
        => ventilations.Select(v =>
        {
            // The total is a signed sum, but shares divide by the sum of absolute amounts, and
            // bars are scaled to the largest item. For items 80 and -20: total 60, shares 80 and
            // 20 %, bars 160 and 40.
            var total = v.Postes.Sum(p => p.Montant);
            var max = v.Postes.Count > 0 ? v.Postes.Max(p => Math.Abs(p.Montant)) : 0m;
            var somme = v.Postes.Sum(p => Math.Abs(p.Montant));
            return new VentilationRow
            {
                Libelle = v.Libelle,
                Total = total,
                Postes = v.Postes.Select(p => new ComposanteRow
                {
                    Nom = p.Nom,
                    Montant = p.Montant,
                    Pourcent = somme > 0 ? (double)(Math.Abs(p.Montant) / somme) * 100d : 0,
                    BarWidth = max > 0 ? (double)(Math.Abs(p.Montant) / max) * 160d : 0,
                }).ToList(),
            };
        }).ToList();

    public static List<PointSerieRow> Serie(DalvoNo.Modules.Statistiques.Query.SerieResultat serie)
    {
        // Bars are scaled to the point with the largest absolute value, which gets the full 320.
        var max = serie.Points.Count > 0 ? serie.Points.Max(p => Math.Abs(p.Valeur)) : 0m;
        return serie.Points.Select(p => new PointSerieRow
        {
            Label = p.Label,
            Valeur = p.Valeur,
            BarWidth = max > 0 ? (double)(Math.Abs(p.Valeur) / max) * 320d : 0,
        }).ToList();
    }
}
