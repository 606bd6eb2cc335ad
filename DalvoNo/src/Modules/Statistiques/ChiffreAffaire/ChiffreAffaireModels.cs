/*
 * Display rows for revenue statistics, one class each for figures by product, month, weekday, hour
 * and supplier. Each row holds raw numbers set from outside, plus read-only string properties that
 * format those numbers with the current culture. Nothing here computes shares or bar widths:
 * callers assign Pourcent, the Pct fields and BarWidth.
 */
namespace DalvoNo.Modules.Statistiques.ChiffreAffaire;

public class ProduitCaRow
{
    public int Rang { get; set; }
    public string Produit { get; set; }
    public decimal CA { get; set; }
    public decimal Qte { get; set; }
    public double Pourcent { get; set; }
    public double BarWidth { get; set; }

    /// <summary>
    /// N2 groups thousands and always shows two decimals, so 1234.5 becomes 1,234.50 under an
    /// English culture; the separators follow the current culture.
    /// </summary>
    public string CaStr => $"{CA:N2}";
    /// <summary>
    /// N0 shows the quantity without decimals, rounded for display only; Qte itself keeps its
    /// fractional part.
    /// </summary>
    public string QteStr => $"{Qte:N0}";
    /// <summary>
    /// The 0.## pattern keeps at most two decimals and drops trailing zeros: 12.5 gives "12.5 %",
    /// 33.333 gives "33.33 %" and 40 gives "40 %".
    /// </summary>
    public string PourcentStr => $"{Pourcent:0.##} %";
}

public class MoisCaRow
{
    public int Annee { get; set; }
    public int MoisNum { get; set; }
    public string Mois { get; set; }
    public decimal CA { get; set; }
    public double Pourcent { get; set; }
    public double BarWidth { get; set; }

    public string CaStr => $"{CA:N2}";
    public string PourcentStr => $"{Pourcent:0.##} %";
}

public class JourCaRow
{
    public int JourSemaine { get; set; }
    public string Jour { get; set; }
    public decimal CaGlobal { get; set; }
    public decimal Conventions { get; set; }
    public decimal VentesLibres { get; set; }
    public decimal Cnas { get; set; }
    public decimal Casnos { get; set; }
    public decimal Militaire { get; set; }
    public decimal CaBl { get; set; }
    public decimal CaFacture { get; set; }
    /// <summary>
    /// Shares are doubles while amounts are decimals, so callers convert when they derive one from
    /// the other.
    /// </summary>
    public double PctGlobal { get; set; }
    public double PctConv { get; set; }
    public double PctLibre { get; set; }
    public double PctCnas { get; set; }
    public double PctCasnos { get; set; }
    public double PctMilit { get; set; }
    public double BarWidth { get; set; }

    public string CaGlobalStr => $"{CaGlobal:N2}";
    public string ConventionsStr => $"{Conventions:N2}";
    public string VentesLibresStr => $"{VentesLibres:N2}";
    public string CnasStr => $"{Cnas:N2}";
    public string CasnosStr => $"{Casnos:N2}";
    public string MilitaireStr => $"{Militaire:N2}";
    public string CaBlStr => $"{CaBl:N2}";
    public string CaFactureStr => $"{CaFacture:N2}";
    public string PctGlobalStr => $"{PctGlobal:0.##} %";
    public string PctConvStr => $"{PctConv:0.##} %";
    public string PctLibreStr => $"{PctLibre:0.##} %";
    public string PctCnasStr => $"{PctCnas:0.##} %";
    public string PctCasnosStr => $"{PctCasnos:0.##} %";
    public string PctMilitStr => $"{PctMilit:0.##} %";
}

public class HeureCaRow
{
    public int Heure { get; set; }
    public string Tranche { get; set; }
    public decimal CA { get; set; }
    public double Pourcent { get; set; }
    public double BarWidth { get; set; }

    public string CaStr => $"{CA:N2}";
    public string PourcentStr => $"{Pourcent:0.##} %";
}

public class FournisseurCaRow
{
    public string Fournisseur { get; set; }
    public decimal Total { get; set; }
    public decimal Vendu { get; set; }
    /// <summary>
    /// MargeVendue subtracts this from Vendu, so a cost above the sold amount gives a negative
    /// margin: Vendu 800 and CoutVendu 950 give -150.00.
    /// </summary>
    public decimal CoutVendu { get; set; }
    /// <summary>Marge réalisée sur la part vendue.</summary>
    public decimal MargeVendue => Vendu - CoutVendu;
    public int Annee { get; set; }
    public int MoisNum { get; set; }
    public string Mois { get; set; }

    public string TotalStr => $"{Total:N2}";
    public string VenduStr => $"{Vendu:N2}";
    public string MargeVendueStr => $"{MargeVendue:N2}";
}
