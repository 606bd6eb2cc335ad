namespace DalvoNo.Modules.Sorties.LotsProchePeremption;

using System.ComponentModel.DataAnnotations.Schema;
using DalvoNo.Core.Abstractions;
using Prism.Mvvm;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Models;

/// <summary>
/// Entité en lecture seule d'un lot en stock périmé ou proche de la péremption.
/// </summary>
public class LotProchePeremptionEntity : BindableBase, IPKable, IPKable<int>, IPeremptionInfo
{
    /// <summary>
    /// Values come from StockSet and are read-only for display.
    /// </summary>
    public int Id { get; set; }
    public string Produit { get; set; }
    public string CodeBarre { get; set; }
    public string Lot { get; set; }
    public DateTime? Expiration { get; set; }
    public string Depot { get; set; }
    public decimal Qte { get; set; }
    public decimal PrixVente { get; set; }
    public decimal Net { get; set; }
    public decimal Valeur { get; set; }

    // == Péremption calculée — [NotMapped] ==

    [NotMapped]
    public bool IsPerime => PeremptionHelper.EstPerime(Expiration);

    /// <summary>
    /// Computed from Expiration on each read and not stored, so it follows the current date without
    /// a reload.
    /// </summary>
    [NotMapped]
    public bool IsProchePeremption => PeremptionHelper.EstProchePeremption(Expiration);

    /// <summary>Jours restants avant péremption. null si Expiration est null.</summary>
    [NotMapped]
    public int? JoursAvantPeremption => PeremptionHelper.JoursAvantPeremption(Expiration);
}
