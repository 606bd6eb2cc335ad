/*
 * Plain data holders for a statistics dashboard: one set of totals for a period, rows that break
 * revenue down by channel, by category and by employee, and employee id/name pairs. The ratios are
 * computed on read and fall back to 0 when their divisor is zero, so no division fails. Pct and
 * BarWidth are only stored here, since whoever fills the rows sets them.
 */
namespace DalvoNo.Modules.Statistiques.Dashboard;

/// <summary>
/// KPIs agrégés pour la période sélectionnée.
/// </summary>
public class DashboardKpis
{
    public decimal CA { get; set; }
    public decimal Marge { get; set; }
    public decimal CoutAchat { get; set; }
    public decimal Unites { get; set; }
    public int NbVentes { get; set; }
    public int NbLignes { get; set; }

    // Ticket moyen (CA / nombre de ventes).
    public decimal TicketMoyen => NbVentes > 0
        ? Math.Round(CA / NbVentes, 2)
        : 0;

    // Taux de marge en pourcentage.
    public double TauxMarge => CA > 0
        ? (double)(Marge / CA) * 100.0
        : 0.0;

    /// <summary>
    /// With the "0.#" format, 25.0 prints as "25 %" and 12.34 prints as "12.3 %".
    /// </summary>
    public string TauxMargeStr => $"{TauxMarge:0.#} %";

    // Profondeur du panier : nombre moyen de lignes par vente.
    public decimal LignesParVente => NbVentes > 0
        ? Math.Round((decimal)NbLignes / NbVentes, 1)
        : 0;
}

public class RepartitionCanal
{
    public string? Canal { get; set; }
    public decimal CA { get; set; }
    public decimal Marge { get; set; }
    public int NbVentes { get; set; }
    public double Pct { get; set; }
    public double BarWidth { get; set; }

    /// <summary>
    /// A null, empty or whitespace-only Canal is shown as "Non précisé".
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Canal) ? Canal! : "Non précisé";
    public string PctStr => $"{Pct:0.#} %";
}

public class RepartitionCategorie
{
    public string? Categorie { get; set; }
    public decimal CA { get; set; }
    public decimal Marge { get; set; }
    public int NbVentes { get; set; }
    public decimal Unites { get; set; }
    public string? Classe { get; set; }
    public double Pct { get; set; }
    public double BarWidth { get; set; }

    public string Display => !string.IsNullOrWhiteSpace(Categorie) ? Categorie! : "Non précisé";
    public string PctStr => $"{Pct:0.#} %";
}

public class EmployeItem
{
    public int Id { get; set; }
    public string? Nom { get; set; }
}

public class LeaderboardLigne
{
    public int Rang { get; set; }
    public int EmployeId { get; set; }
    public string? Nom { get; set; }
    public decimal CA { get; set; }
    public decimal Marge { get; set; }
    public decimal Unites { get; set; }
    public int NbVentes { get; set; }
    public int NbLignes { get; set; }
    public double BarWidth { get; set; }

    /// <summary>
    /// Uses the same zero guard and rounding as DashboardKpis.TicketMoyen, but on one employee's
    /// totals.
    /// </summary>
    public decimal TicketMoyen => NbVentes > 0
        ? Math.Round(CA / NbVentes, 2)
        : 0;

    public double TauxMarge => CA > 0
        ? (double)(Marge / CA) * 100.0
        : 0.0;

    public string TauxMargeStr => $"{TauxMarge:0.#} %";
}
