using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Models;

/// <summary>
/// Allocation d'une vente libre à une préparation : une vente libre peut alimenter
/// plusieurs préparations, et chaque ligne porte le montant imputé à CETTE préparation.
/// </summary>
public class LignePreparationVenteSet : BindableBase, IPKable
{
    private int id;
    /// <summary>
    /// Identifiant primaire de la ligne de preparation de vente.
    /// </summary>
    public int Id { get => id; set => SetProperty(ref id, value); }

    private int sortieVenteLibreSetId;
    /// <summary>
    /// Référence à la vente libre (<see cref="SortieVenteLibreSet.Id"/>) qui alimente cette ligne.
    /// </summary>
    public int SortieVenteLibreSetId { get => sortieVenteLibreSetId; set => SetProperty(ref sortieVenteLibreSetId, value); }

    private int preparationId;
    /// <summary>
    /// Référence à la préparation (<see cref="Preparation.Id"/>) concernée par l'allocation.
    /// </summary>
    public int PreparationId { get => preparationId; set => SetProperty(ref preparationId, value); }

    /// <summary>
    /// The allocations of one over-the-counter sale are spread across several preparations. Each
    /// line carries only the share for its own preparation.
    /// </summary>
    private decimal montant;
    /// <summary>
    /// Montant de cette allocation (en Dh) pour cette préparation.
    /// </summary>
    public decimal Montant { get => montant; set => SetProperty(ref montant, value); }

    /// <summary>
    /// Vente libre parente.
    /// </summary>
    public virtual SortieVenteLibreSet SortieVenteLibre { get; set; }

    /// <summary>
    /// Préparation parente à laquelle s'impute cette allocation.
    /// </summary>
    public virtual Preparation Preparation { get; set; }
}
