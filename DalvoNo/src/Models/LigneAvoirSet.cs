/*
 * Holds one credit-note line tied to an entry line, with a quantity and eleven totals. When Qte
 * changes and the entry line is loaded, OnPropertyChanged borrows the entry line, sets its
 * quantity to the returned one, runs LigneEntreeUpdater on it, copies its totals here and puts the
 * entry's quantity and bonus back.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Stock.LigneEntrees;
using System.ComponentModel;

namespace DalvoNo.Models;

public class LigneAvoirSet : BindableBase , IPKable , IPKable<int>
{
        /// <summary>
        /// Backing field of the LigneEntreeSet navigation below.
        /// </summary>
        private LigneEntreeSet ligneEntreeset;
    #region Fields
    private int id;
    private decimal qte;
    private EntreeAvoirSet entreeAvoirSet;
    private int entreeAvoirSetId;
    private decimal totalHt;
    private decimal totalTtc;
    private decimal totalPpa;
    private decimal totalTva;
    private decimal totalShp;
    private decimal totalVente;
    private decimal totalMarge;
    private decimal totalRemise;
    private decimal totalNet;
    private decimal totalMargeReelle;
    private decimal totalMargeTheorique;
    #endregion
    #region Properties
    public int Id {
        get => id;
        set => SetProperty(ref id,value);
    }
    public int EntreeAvoirSetId {
        get => entreeAvoirSetId;
        set => SetProperty(ref entreeAvoirSetId, value);
    }
    public decimal Qte {
        get => qte;
        set => SetProperty(ref qte, value);
    }
    public decimal TotalHt {
        get => totalHt;
        set => SetProperty(ref totalHt, value);
    }
    public decimal TotalTtc {
        get => totalTtc;
        set => SetProperty(ref totalTtc,value);
    }
    public decimal TotalPpa {
        get => totalPpa;
        set => SetProperty(ref totalPpa,value);
    }
    public decimal TotalTva {
        get => totalTva;
        set => SetProperty(ref totalTva,value);
    }public decimal TotalShp {
        get => totalShp;
        set => SetProperty(ref totalShp,value);
    }
    public decimal TotalVente {
        get => totalVente;
        set => SetProperty(ref totalVente,value);
    }
    public decimal TotalMarge {
        get => totalMarge;
        set => SetProperty(ref totalMarge,value);
    }
    public decimal TotalRemise {
        get => totalRemise;
        set => SetProperty(ref totalRemise, value);
    }
    public decimal TotalNet {
        get => totalNet;
        set => SetProperty(ref totalNet, value);
    }
    public decimal TotalMargeReelle {
        get => totalMargeReelle;
        set => SetProperty(ref totalMargeReelle, value);
    }
    public decimal TotalMargeTheorique {
        get => totalMargeTheorique;
        set => SetProperty(ref totalMargeTheorique, value);
    }
    #endregion
    #region navigation
    public virtual EntreeAvoirSet EntreeAvoirSet {
        get => entreeAvoirSet;
        set => SetProperty(ref entreeAvoirSet, value);
    }
    private int ligneEntreeSetId;

    public int LigneEntreeSetId
    {
        get => ligneEntreeSetId;
        set => SetProperty(ref ligneEntreeSetId, value);
    }
    public virtual LigneEntreeSet LigneEntreeSet
    {
        get => ligneEntreeset;
        set => SetProperty(ref ligneEntreeset, value);
    }
    #endregion
    #region
        /// <summary>
        /// Runs for every property change on this object; only a change named Qte with a loaded
        /// entry line recalculates. The Total assignments inside re-enter this method under their
        /// own names and fall through, so there is no recursion, and base.OnPropertyChanged comes
        /// last, so the Total events fire before the Qte event.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if(!string.IsNullOrEmpty(e.PropertyName) && LigneEntreeSet is not null)
        {
            if(e.PropertyName== nameof(Qte))
            {
                // The entry's own quantity and bonus are saved here and restored at the end, so
                // the entry line keeps them after being used for the calculation.
                decimal tmpQte = LigneEntreeSet.Qte;
                decimal tmpBonus = LigneEntreeSet.ValeurBonus;
                if(LigneEntreeSet.TypeBonus== TypeBonus.UG_Qte)
                {
                    // A UG_Qte bonus scales with the returned share: entry Qte 10, bonus 2,
                    // returned 5 gives 2*5/10 = 1.00; Math.Round uses banker's rounding, so bonus
                    // 1 with 5 of 8 gives 0.625 → 0.62. A zero entry quantity skips scaling to
                    // avoid division by zero.
                    if (tmpQte != 0)
                        LigneEntreeSet.ValeurBonus = Math.Round(tmpBonus * this.Qte / tmpQte , 2);  
                }
                LigneEntreeSet.Qte = Qte;
                // Hands the entry line to the shared updater with the name Qte; the totals copied
                // next are read from the entry line after this call.
                LigneEntreeUpdater.Instance.Update(LigneEntreeSet, e.PropertyName);
                TotalHt = LigneEntreeSet.TotalHt;
                TotalMarge = LigneEntreeSet.TotalMarge;
                TotalMargeReelle = LigneEntreeSet.TotalMargeReelle;
                TotalMargeTheorique = LigneEntreeSet.TotalMargeTheorique;
                TotalNet = LigneEntreeSet.TotalNet;
                TotalPpa = LigneEntreeSet.TotalPpa;
                TotalRemise = LigneEntreeSet.TotalRemise;
                TotalShp = LigneEntreeSet.TotalShp;
                TotalTtc = ligneEntreeset.TotalTtc;
                TotalTva = LigneEntreeSet.TotalTva;
                TotalVente = LigneEntreeSet.TotalVente;
                LigneEntreeSet.Qte = tmpQte;
                LigneEntreeSet.ValeurBonus = tmpBonus;
            }
        }
        base.OnPropertyChanged(e);
    }
    #endregion
    #region Navigation
        /// <summary>
        /// Starts as an empty list, so it is never null on a new instance.
        /// </summary>
        public virtual ICollection<StockTransaction> StockTransactions { get; set; } = new List<StockTransaction>();
    #endregion
}
