namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Un tarif (période + montant) pour un médicament du catalogue, pour la sous-grille de l'écran d'exploration.</summary>
public class TarifEntry
{
    public DateOnly  DDebut       { get; set; }
    public DateOnly? DFin         { get; set; }
    public decimal?  MontantTarif { get; set; }

    /// <summary>
    /// Always day, month, year order.
    /// </summary>
    public string DebutStr => DDebut.ToString("dd/MM/yyyy");
    /// <summary>
    /// A null end date means the tariff is still in force.
    /// </summary>
    public string FinStr   => DFin?.ToString("dd/MM/yyyy") ?? "En cours";
}
