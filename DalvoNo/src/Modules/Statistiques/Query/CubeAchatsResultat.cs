/*
 * Holds the result of a purchase cube query. It carries grand totals for each measure and net
 * totals for each document kind, row and column labels with their cells, a series, and lists of
 * components and breakdowns. Every collection starts empty rather than null.
 */
namespace DalvoNo.Modules.Statistiques.Query
{
    public class CubeAchatsResultat
    {
        public decimal Total { get; set; }
        public decimal TotalNet { get; set; }
        public decimal TotalHt { get; set; }
        public decimal TotalTva { get; set; }
        public decimal TotalTtc { get; set; }
        public decimal TotalRemise { get; set; }
        public decimal TotalQte { get; set; }
        public int TotalNbLignes { get; set; }
        public decimal NetFactures { get; set; }
        public decimal NetBl { get; set; }
        public decimal NetAvoirs { get; set; }
        public decimal NetRemisesFinancieres { get; set; }

        public List<string> Lignes { get; set; } = new();
        public List<string> Colonnes { get; set; } = new();
        public List<CelluleCube> Cellules { get; set; } = new();
        public SerieResultat Serie { get; set; } = new();

        public List<ComposanteCube> Composantes { get; set; } = new();
        public List<VentilationCube> Ventilations { get; set; } = new();
    }
}
