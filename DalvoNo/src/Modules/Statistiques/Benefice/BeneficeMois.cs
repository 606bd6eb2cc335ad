namespace DalvoNo.Modules.Statistiques.Benefice;

/// <summary>
/// Une ligne du tableau de bénéfice mensuel : un mois d'une année.
/// - Benefice    = CaGlobal − Achat
/// - BenefTotal  = Benefice + Majoration
/// </summary>
public class BeneficeMois
{
    /// <summary>
    /// MoisNum 0 marks the total row; detail rows use 1 to 12 and IsTotal stays false.
    /// </summary>
    public int Annee { get; set; }
    public int MoisNum { get; set; }          // 1-12 ; 0 pour la ligne de total
    public string Mois { get; set; }          // "JANVIER / 2026" ou "TOTAL 2026"

    public decimal CaGlobal { get; set; }
    public decimal Achat { get; set; }
    public decimal Majoration { get; set; }

    public bool IsTotal { get; set; }

    /// <summary>
    /// Derived on read, so changing CaGlobal or Achat updates profit, total and rate with no
    /// recomputation step.
    /// </summary>
    public decimal Benefice => CaGlobal - Achat;
    public decimal BenefTotal => Benefice + Majoration;

    /// <summary>Taux de bénéfice rapporté au coût d'achat (marge commerciale).</summary>
    public double Pourcent => Achat > 0 ? (double)(Benefice / Achat) * 100.0 : 0.0;

    // ── Largeurs des barres ──────────────────────────────────────
    public double CaBarWidth { get; set; }
    public double BenefTotalBarWidth { get; set; }

    // ── Représentations affichées ────────────────────────────────
    public string CaGlobalStr => $"{CaGlobal:N2}";
    public string AchatStr => $"{Achat:N2}";
    public string BeneficeStr => $"{Benefice:N2}";
    public string MajorationStr => $"{Majoration:N2}";
    public string BenefTotalStr => $"{BenefTotal:N2}";
    public string PourcentStr => $"{Pourcent:0.##} %";
}
