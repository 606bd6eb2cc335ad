/*
 * Holds one line of an inter-depot transfer: a quantity tied to one entry line.
 * TransfertInterdepotSetId links it to its parent transfer and LigneEntreeSetId to the entry line,
 * with navigation properties to both. The key and quantity properties raise change notifications
 * through BindableBase; the two navigation properties do not.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Models;

public class LigneTransfertInterdepotSet : BindableBase, IPKable<int>
{
    private int id;
    private int transfertInterdepotSetId;
    private int ligneEntreeSetId;
    private decimal qte;

    public int Id
    {
        get => id;
        set => SetProperty(ref id, value);
    }

    public int TransfertInterdepotSetId
    {
        get => transfertInterdepotSetId;
        set => SetProperty(ref transfertInterdepotSetId, value);
    }

    public int LigneEntreeSetId
    {
        get => ligneEntreeSetId;
        set => SetProperty(ref ligneEntreeSetId, value);
    }

    public decimal Qte
    {
        get => qte;
        set => SetProperty(ref qte, value);
    }

    public virtual TransfertInterdepotSet TransfertInterdepotSet { get; set; }
    public virtual LigneEntreeSet LigneEntreeSet { get; set; }
}
