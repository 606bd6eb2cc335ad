using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa.Rejets;

/// <summary>
/// Entité de vue légère pour le journal des ordonnances CHIFA rejetées,
/// affichée dans le MasterDetail. Projetée depuis SortieVenteChifaSet.
/// La propriété SortieEntity contient l'entité complète pour le pane de détail.
/// </summary>
public class RejetChifaJournalEntity : BindableBase, IPKable<int>
{
    /// <summary>
    /// Same key as the projected SortieVenteChifaSet; the view model reloads the full sale through
    /// it on selection.
    /// </summary>
    public int Id { get; set; }
    public int? ClientSetId { get; set; }
    public string? NumeroFacture { get; set; }
    public string? Client { get; set; }
    public string? Employe { get; set; }
    public string? Poste { get; set; }
    public string? NSS { get; set; }
    public string? Rang { get; set; }
    public DateTime Date { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Statut { get; set; }
    /// <summary>
    /// Copies of the sale flags for the list. MarquerCorrigeAsync sets this one together with the
    /// sale's, so the row shows the correction before the journal refresh.
    /// </summary>
    public bool IsRejectionFixed { get; set; }
    public bool IsRejected { get; set; }
    public int NbLignesRejetees { get; set; }
    public decimal TotalNet { get; set; }
    public decimal TotalTrAssure { get; set; }

    /// <summary>
    /// Référence vers l'entité complète SortieVenteChifaSet avec ses LigneSortieSets.
    /// Chargée à la sélection pour le panel de détail dynamique.
    /// </summary>
    public virtual SortieVenteChifaSet? SortieEntity { get; set; }
}
