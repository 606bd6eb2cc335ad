/*
 * Holds one product line of a sale in the journal, keyed by Id and linked to its sale by SortieId.
 * Only NumeroOrdre raises change notifications, so bindings refresh only when that value changes.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

public class OrdonnancierJournalEntity : BindableBase, IPKable, IPKable<int>
{
    private int _numeroOrdre;

    public int Id { get; set; }
    public int SortieId { get; set; }

    public int NumeroOrdre
    {
        get => _numeroOrdre;
        set => SetProperty(ref _numeroOrdre, value);
    }

    public string? NomProduit { get; set; }
    public string? DCI        { get; set; }
    public decimal Quantite   { get; set; }
}
