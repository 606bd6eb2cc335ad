/*
 * Holds one season's row with unit totals, monthly averages and bar widths for the current year
 * and the previous one.
 */
namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

/// <summary>Une ligne saison (onglet « Saisons sensibles »).</summary>
public class RotationSaisonEntry
{
    public string Saison { get; set; }
    public string Mois { get; set; }
    public int QuantiteMoyenne { get; set; }
    public bool EstSaisonCourante { get; set; }
    public int AnneeCourante { get; set; }
    public decimal TotalUnites { get; set; }
    public decimal MoyenneMois { get; set; }
    public double BarLargeur { get; set; }

    /// <summary>Année de comparaison (N-1).</summary>
    public int AnneePrecedente { get; set; }
    public decimal TotalPrecedent { get; set; }
    public decimal MoyenneMoisPrecedente { get; set; }
    public double BarLargeurPrecedente { get; set; }

    /// <summary>
    /// A row counts as empty only when both yearly totals are zero or below.
    /// </summary>
    public bool HasData => TotalUnites > 0 || TotalPrecedent > 0;

    /// <summary>
    /// Keeps at most one decimal, e.g. 12.46 shows as 12.5/mois and 12 as 12/mois.
    /// </summary>
    public string MoyenneMoisStr => $"{MoyenneMois:0.#}/mois";

    public string MoyenneMoisPrecedenteStr => $"{MoyenneMoisPrecedente:0.#}/mois";
}
