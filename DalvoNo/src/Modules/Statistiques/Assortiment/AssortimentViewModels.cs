/*
 * Plain holders for assortment statistics whose percentages and display strings are recomputed
 * from the settable fields on every read. Nothing is cached, so changing a count or amount updates
 * every derived value.
 */
using System.Windows.Media;

namespace DalvoNo.Modules.Statistiques.Assortiment;

public class AbcKpis
{
    public int NbA { get; set; }
    public int NbB { get; set; }
    public int NbC { get; set; }
    public decimal CaA { get; set; }
    public decimal CaB { get; set; }
    public decimal CaTotal { get; set; }
    public int NbTotal => NbA + NbB + NbC;
    /// <summary>
    /// Share of products in class A, or 0 when there are no products. For example, NbA 20, NbB 30
    /// and NbC 50 give 20.
    /// </summary>
    public double PartProduitsA => NbTotal > 0 ? (double)NbA / NbTotal * 100 : 0;
    /// <summary>
    /// The decimal division runs before the cast to double, and a zero CaTotal yields 0 rather than
    /// a divide-by-zero exception.
    /// </summary>
    public double PartCaA => CaTotal > 0 ? (double)(CaA / CaTotal) * 100.0 : 0;
    public double PartCaB => CaTotal > 0 ? (double)(CaB / CaTotal) * 100.0 : 0;
    /// <summary>Class C takes the rest of the CA once A and B are counted.</summary>
    public double PartCaC => CaTotal > 0 ? 100.0 - PartCaA - PartCaB : 0;
    /// <summary>
    /// For example, NbA 20 of 100 products with PartCaA 80 gives "20 réf. (20 %) = 80 % du CA".
    /// </summary>
    public string ResumeA => $"{NbA:N0} réf. ({PartProduitsA:0.#} %) = {PartCaA:0.#} % du CA";
    public string NbAStr => $"{NbA:N0}";
    public string NbBStr => $"{NbB:N0}";
    public string NbCStr => $"{NbC:N0}";
    public string CaAStr => $"{CaA:N0} DA";
}

public class ProduitAbc
{
    public string Produit { get; set; }
    public string Categorie { get; set; }
    public decimal CA { get; set; }
    public decimal Marge { get; set; }
    public string Classe { get; set; }
    public double CumulPct { get; set; }
    public double Part { get; set; }
    public string CaStr => $"{CA:N0}";
    public string MargeStr => $"{Marge:N0}";
    public string PartStr => $"{Part:0.#} %";
    public string CumulStr => $"{CumulPct:0.#} %";
}

public class ProduitPerf
{
    public int Rang { get; set; }
    public string Produit { get; set; }
    public decimal CA { get; set; }
    public decimal Marge { get; set; }
    public decimal Unites { get; set; }
    /// <summary>
    /// Margin rate as a percentage of CA, or 0 when CA is not positive. For example, CA 200 and
    /// Marge 50 give 25.
    /// </summary>
    public double TauxMarge => CA > 0 ? (double)(Marge / CA) * 100.0 : 0;
    public string CaStr => $"{CA:N0}";
    public string MargeStr => $"{Marge:N0}";
    public string TauxMargeStr => $"{TauxMarge:0.#} %";
    public string UnitesStr => $"{Unites:N0}";
}

public class QuadrantStat
{
    public string Nom { get; set; }
    public string Description { get; set; }
    public int NbProduits { get; set; }
    public decimal CA { get; set; }
    public decimal Marge { get; set; }
    public string Couleur { get; set; }
    /// <summary>
    /// A null Couleur falls back to a fixed hex grey. A new converter and brush are built on each
    /// read.
    /// </summary>
    public Brush CouleurBrush => (Brush)new BrushConverter().ConvertFromString(Couleur ?? "#6B7280");
    public string NbStr => $"{NbProduits:N0}";
    public string CaStr => $"{CA:N0} DA";
    public string MargeStr => $"{Marge:N0} DA";
}
