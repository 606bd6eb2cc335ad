/*
 * Row objects for the purchase breakdown tables by type, by supplier and by month. Each holds raw
 * amounts set from outside and read-only string properties that format them for display each time
 * they are read.
 */
namespace DalvoNo.Modules.Statistiques.RepartitionAchats;

/// Ligne du tableau "par type d'achat".
public class AchatTypeRow
{
    public string Type { get; set; }

    public decimal Net { get; set; }
    public decimal Tva { get; set; }
    public decimal Qte { get; set; }

    /// En %.
    public double Pourcent { get; set; }

    /// Largeur de la barre de la colonne %.
    public double BarWidth { get; set; }

    /// <summary>
    /// N2 always shows two decimals, using the current culture's group and decimal separators, so
    /// the text changes with the thread culture.
    /// </summary>
    public string NetStr => $"{Net:N2}";
    public string TvaStr => $"{Tva:N2}";
    /// <summary>
    /// N0 rounds the quantity to a whole number for display only; Qte itself keeps its decimals.
    /// </summary>
    public string QteStr => $"{Qte:N0}";
    /// <summary>
    /// The format shows at most two decimals and drops trailing zeros: 12.5 gives "12.5 %", 33.333
    /// gives "33.33 %" and 40 gives "40 %".
    /// </summary>
    public string PourcentStr => $"{Pourcent:0.##} %";
}

/// Ligne du top fournisseurs.
public class AchatFournisseurRow
{
    public int Rang { get; set; }
    public string Fournisseur { get; set; }
    public decimal Net { get; set; }
    public decimal Qte { get; set; }
    public double Pourcent { get; set; }
    public double BarWidth { get; set; }

    public string NetStr => $"{Net:N2}";
    public string QteStr => $"{Qte:N0}";
    public string PourcentStr => $"{Pourcent:0.##} %";
}

/// Ligne "par mois".
public class AchatMoisRow
{
    public int Annee { get; set; }
    public int MoisNum { get; set; }
    public string Mois { get; set; }
    public decimal Net { get; set; }
    public double Pourcent { get; set; }
    public double BarWidth { get; set; }

    public string NetStr => $"{Net:N2}";
    public string PourcentStr => $"{Pourcent:0.##} %";
}
