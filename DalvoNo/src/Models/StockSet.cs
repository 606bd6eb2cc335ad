/*
 * Holds the quantity of one incoming line (LigneEntreeSet) in one depot, with its last-modified
 * time and an inventoried flag. Each scalar property goes through BindableBase.SetProperty, which
 * notifies listeners only when the value changes. The two navigations are plain properties with no
 * notification.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel;

namespace DalvoNo.Models;

public class StockSet : BindableBase , IPKable, IPKable<int> {

    private int id;
    public int Id {
        get => id;
        set => SetProperty(ref id, value);
    }

    private int depotSetId;
    public int DepotSetId {
        get => depotSetId;
        set => SetProperty(ref depotSetId, value);
    }

    private int ligneEntreeSetId;
    public int LigneEntreeSetId {
        get => ligneEntreeSetId;
        set => SetProperty(ref ligneEntreeSetId, value);
    }

    private decimal qte;
    public decimal Qte {
        get => qte;
        set => SetProperty(ref qte, value);
    }

    private DateTime lastModifiedStock;
    public DateTime LastModifiedStock {
        get => lastModifiedStock;
        set => SetProperty(ref lastModifiedStock, value);
    }

    private bool isInventoried;
    /// <summary>
    /// DefaultValue only describes the default and does not assign it; the bool field is false
    /// anyway until it is set.
    /// </summary>
    [DefaultValue(false)]
    public bool IsInventoried {
        get => isInventoried;
        set => SetProperty(ref isInventoried, value);
    }

    public virtual DepotSet DepotSet { get; set; }
    public virtual LigneEntreeSet LigneEntreeSet { get; set; }

}
