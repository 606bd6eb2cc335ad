namespace DalvoNo.Modules.Fournisseurs.Creances;

/// <summary>
/// Une ligne de l'état des créances fournisseurs : montant restant dû à un fournisseur pour une échéance,
/// avec le nombre de factures concernées.
/// </summary>
public class CreanceEntry
{
    public Guid FournisseurId { get; set; }
    public string NomFournisseur { get; set; }
    /// <summary>
    /// IsEchu compares dates only, so an invoice due today is not yet overdue. It becomes overdue
    /// the day after its due date.
    /// </summary>
    public DateTime Echeance { get; set; }
    public decimal Montant { get; set; }
    public int NombreFactures { get; set; }

    /// <summary>
    /// Vrai quand l'échéance est déjà dépassée.
    /// </summary>
    public bool IsEchu => Echeance.Date < DateTime.Today;
}
