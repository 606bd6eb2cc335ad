/*
 * Holds one journal row. Its flat copies of preparation fields are filled by the journal view
 * model's projection. Its line view model, service lines and print command are set only when the
 * row is consulted.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Models.Enums;
using DalvoNo.Modules.Sorties.LignesSorties;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace DalvoNo.Modules.Sorties.Preparations;

internal class PreparationJournalEntity : BindableBase, IPKable<int>
{
    public int Id { get; set; }
    public int? ClientSetId { get; set; }
    public string? Patient { get; set; }
    /// <summary>
    /// Declared non-null because the projection always fills it, using Admin when there is no
    /// employee.
    /// </summary>
    public string Employe { get; set; } = null!;
    public DateTime Date { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime Expiration { get; set; }
    public FormeGaleniqueFinale FormeGaleniqueFinale { get; set; }
    public decimal TotalSortie { get; set; }
    public decimal TotalNet { get; set; }
    public decimal TotalMarge { get; set; }
    public string? CodeBarre { get; set; }
    public string? Posologie { get; set; }
    public bool EstEncaissee { get; set; }
    /// <summary>
    /// Assigned when the row is consulted; the same instance is shared by every consulted row.
    /// </summary>
    public LigneSortieViewModel<LigneSortieSet>? LigneSortieViewModel { get; internal set; }
    public ICommand? PrintCommand { get; set; }
    public ObservableCollection<LigneServicePreparationSet> ServiceLines { get; set; } = [];
}
