/*
 * Carries one sale line for display; only Qte raises change notifications through SetProperty, so
 * setting the other properties does not refresh bindings.
 */
using Prism.Mvvm;

namespace DalvoNo.Modules.Sorties.LignesSorties;

public class LigneSortieDto : BindableBase
{
    public int Id { get; set; }

    public int LigneEntreeId { get; set; }

    public string Produit { get; set; }

    private decimal qte;
    public decimal Qte
    {
        get => qte;
        set => SetProperty(ref qte, value);
    }

    public decimal PrixVente { get; set; }

    public decimal TotalVente { get; set; }

    public int SortieId { get; internal set; }
}
