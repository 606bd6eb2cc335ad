/*
 * Represents a stock entry and its lines, and keeps the header money totals in step with those
 * lines. Its notifying properties go through Prism's SetProperty, which calls the overridden
 * OnPropertyChanged. That override, the LigneEntrees setter and the CollectionChanged handler all
 * lead to UpdateTotals, which sums per-line formulas from LigneEntreeUpdater. A global-discount
 * mode (IsRemiseGlobal with TotalRemiseGlobal) replaces the summed line discounts and changes how
 * TotalNet is derived. A second UpdateTotals overload fills the same totals from LigneAvoirSet
 * lines' own stored totals.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Stock.LigneEntrees;
using LigneAvoirSet = DalvoNo.Models.LigneAvoirSet;
using LigneEntreeSet = DalvoNo.Models.LigneEntreeSet;

namespace DalvoNo.Models;

public class EntreeSet : BindableBase, IPKable, IPKable<int>, IEmployeTracable, IAuditable
{
    private DateTime dateEntree = DateTime.Now;
    private int id;
    private EmployeSet? employeSet;
    private int? employeSetId;
    private ObservableCollection<LigneEntreeSet> ligneEntrees = [];

    public EntreeSet()
    {
        // Assigning through the property rather than the field subscribes to CollectionChanged on
        // the new collection and runs UpdateTotals on it.
        LigneEntrees = new ObservableCollection<LigneEntreeSet>();
    }

    public int Id
    {
        get => id;
        set => SetProperty(ref id, value);
    }

    public int? EmployeSetId
    {
        get => employeSetId;
        set => SetProperty(ref employeSetId, value);
    }


    public virtual EmployeSet? EmployeSet
    {
        get => employeSet;
        set => SetProperty(ref employeSet, value);
    }

    /// <summary>
    /// Excluded from EF mapping. Returns "Admin" when no employee is loaded. Otherwise it joins Nom
    /// and Prenom with a space and trims the result, so a missing part leaves no stray space: Nom
    /// "X" with Prenom null gives "X".
    /// </summary>
    [NotMapped]
    public string EmployeAffichage =>
        EmployeSet == null ? "Admin" : (EmployeSet.Nom + " " + EmployeSet.Prenom).Trim();

    /// <summary>
    /// These audit values are plain auto-properties, so setting them raises no notification and
    /// never reaches OnPropertyChanged.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public int? LastModifiedBy { get; set; }

    public virtual EmployeSet? CreatedByEmploye { get; set; }
    public virtual EmployeSet? LastModifiedByEmploye { get; set; }

    [NotMapped]
    public string CreeParAffichage => CreatedByEmploye == null
        ? "Admin"
        : (CreatedByEmploye.Nom + " " + CreatedByEmploye.Prenom).Trim();

    [NotMapped]
    public string ModifieParAffichage => LastModifiedByEmploye == null
        ? "Admin"
        : (LastModifiedByEmploye.Nom + " " + LastModifiedByEmploye.Prenom).Trim();

    private TypeEntree typeEntree;

    public TypeEntree TypeEntree
    {
        get => typeEntree;
        set => SetProperty(ref typeEntree, value);
    }


    [SearchUI("Date entrée")]
    public DateTime DateEntree
    {
        get => dateEntree;
        set => SetProperty(ref dateEntree, value);
    }


    private DateTime? dateSaisie;

    public DateTime? DateSaisie
    {
        get => dateSaisie;
        set => SetProperty(ref dateSaisie, value);
    }

    private bool isRemiseGlobal;
    private bool isRistourneDeduite;
    private Guid? transfertPortailId;
    private decimal totalHt;
    private decimal totalTtc;
    private decimal totalPpa;
    private decimal totalTva;
    private decimal totalShp;
    private decimal totalVente;
    private decimal totalMarge;
    private decimal totalMargeReelle;
    private decimal totalMargeTheorique;
    private decimal totalRemise;
    private decimal totalRemiseGlobal;
    private decimal totalNet;
    private string? observation;
    private DateTime? dateCloture;

    public bool IsRemiseGlobal
    {
        get => isRemiseGlobal;
        set => SetProperty(ref isRemiseGlobal, value);
    }

    public bool IsRistourneDeduite
    {
        get => isRistourneDeduite;
        set => SetProperty(ref isRistourneDeduite, value);
    }

    /// <summary>
    /// Gives TotalTtc minus the current TotalRemise, rounded to 2 places, so TotalRemise must be
    /// set first; for example, TotalTtc 1000 and TotalRemise 35.5 give 964.50.
    /// </summary>
    private decimal NetHorsRemiseGlobale() => Math.Round(TotalTtc - TotalRemise, 2);

    public Guid? TransfertPortailId
    {
        get => transfertPortailId;
        set => SetProperty(ref transfertPortailId, value);
    }

    public decimal TotalHt
    {
        get => totalHt;
        set { SetProperty(ref totalHt, value); }
    }

    public decimal TotalTtc
    {
        get => totalTtc;
        set { SetProperty(ref totalTtc, value); }
    }

    public decimal TotalPpa
    {
        get => totalPpa;
        set { SetProperty(ref totalPpa, value); }
    }

    public decimal TotalTva
    {
        get => totalTva;
        set { SetProperty(ref totalTva, value); }
    }

    public decimal TotalShp
    {
        get => totalShp;
        set { SetProperty(ref totalShp, value); }
    }

    public decimal TotalVente
    {
        get => totalVente;
        set { SetProperty(ref totalVente, value); }
    }

    public decimal TotalMarge
    {
        get => totalMarge;
        set { SetProperty(ref totalMarge, value); }
    }

    public decimal TotalMargeReelle
    {
        get => totalMargeReelle;
        set { SetProperty(ref totalMargeReelle, value); }
    }

    public decimal TotalMargeTheorique
    {
        get => totalMargeTheorique;
        set { SetProperty(ref totalMargeTheorique, value); }
    }

    public decimal TotalRemise
    {
        get => totalRemise;
        set { SetProperty(ref totalRemise, value); }
    }

    public decimal TotalRemiseGlobal
    {
        get => totalRemiseGlobal;
        set { SetProperty(ref totalRemiseGlobal, value); }
    }

    [SearchUI(DisplayName = "Total net")]
    public decimal TotalNet
    {
        get => totalNet;
        set { SetProperty(ref totalNet, value); }
    }

    public string? Observation
    {
        get => observation;
        set => SetProperty(ref observation, value);
    }

    [SearchUI("Date clôture")]
    public DateTime? DateCloture
    {
        get => dateCloture;
        set
        {
            // EstCloturee has no backing field, so its notification is raised here, and only when
            // SetProperty reports a real change of date.
            if (SetProperty(ref dateCloture, value)) RaisePropertyChanged(nameof(EstCloturee));
        }
    }

    [NotMapped]
    public bool EstCloturee => DateCloture.HasValue;


    /// <summary>
    /// Intercepts every SetProperty notification. Toggling IsRemiseGlobal, or changing
    /// TotalRemiseGlobal while global mode is on, recomputes TotalRemise and TotalNet. Changing
    /// TotalRemiseGlobal while the mode is off recomputes nothing. The totals assigned here
    /// re-enter this method, but none of their names match a trigger, so it does not loop.
    /// base.OnPropertyChanged runs last, so the recomputed totals are announced before the
    /// triggering property.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.PropertyName))
        {
            if (e.PropertyName == nameof(IsRemiseGlobal) ||
                (e.PropertyName == nameof(TotalRemiseGlobal) && IsRemiseGlobal))
            {
                // With no lines, only the header values are adjusted. For example, TotalTtc 1000
                // and TotalRemiseGlobal 50 in global mode give TotalRemise 50 and TotalNet 950.
                // Leaving the mode computes TotalNet from whatever TotalRemise currently holds.
                if (LigneEntrees is { Count: > 0 }) UpdateTotals(LigneEntrees);
                else
                {
                    if (IsRemiseGlobal)
                    {
                        TotalRemise = TotalRemiseGlobal;
                        TotalNet = Math.Round(TotalTtc - TotalRemiseGlobal, 2);
                    }
                    else
                    {
                        TotalNet = NetHorsRemiseGlobale();
                    }
                }
            }

            // When the whole collection is replaced, this runs and then the setter calls
            // UpdateTotals again, so totals are computed twice. A null collection zeroes them.
            if (e.PropertyName == nameof(LigneEntrees)) UpdateTotals(LigneEntrees);
        }

        base.OnPropertyChanged(e);
    }

    public virtual ObservableCollection<LigneEntreeSet> LigneEntrees
    {
        get => ligneEntrees;
        // Moves the CollectionChanged subscription from the old collection to the new one, points
        // each existing line's Entree at this entry, then recomputes. Unsubscribing first stops
        // the old collection from still driving these totals.
        set
        {
            if (ligneEntrees is not null)
                ligneEntrees.CollectionChanged -= OnLigneEntreesChanged;
            if (SetProperty(ref ligneEntrees, value) && ligneEntrees is not null)
            {
                ligneEntrees.CollectionChanged += OnLigneEntreesChanged;
                foreach (var lignes in ligneEntrees)
                {
                    var ligne = lignes;
                    ligne.Entree = this;
                }

                UpdateTotals(ligneEntrees);
            }
        }
    }

    /// <summary>
    /// Only added items are attached to this entry; removed items keep their Entree value. A reset
    /// such as Clear carries no NewItems, so it just recomputes, and an empty list gives zero sums.
    /// </summary>
    private void OnLigneEntreesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (LigneEntreeSet ligne in e.NewItems)
                ligne.Entree = this;

        UpdateTotals(LigneEntrees);
    }


    /// <summary>
    /// Null input zeroes the totals instead. The sequence is materialized once because it is summed
    /// up to nine times. Each line value comes from the formula registered under the matching name
    /// in LigneEntreeUpdater.Formules. Each sum is rounded to 2 places with Math.Round's default
    /// to-even rule: 12.345 becomes 12.34 and 12.355 becomes 12.36.
    /// </summary>
    public void UpdateTotals(IEnumerable<LigneEntreeSet>? detailsEntities)
    {
        if (detailsEntities == null)
        {
            InitializeEntity();
            return;
        }

        var details = detailsEntities.ToList();
        // Lines without a parent are linked before any formula runs; lines already pointing to
        // another entry are left unchanged.
        foreach (var detail in details)
            detail.Entree ??= this;

        TotalHt = Math.Round(details.Sum(e => LigneEntreeUpdater.Formules["TotalHt"](e)), 2);
        TotalTtc = Math.Round(details.Sum(e => LigneEntreeUpdater.Formules["TotalTtc"](e)), 2);
        TotalTva = Math.Round(details.Sum(e => LigneEntreeUpdater.Formules["TotalTva"](e)), 2);
        // TotalTtc and TotalRemise must be assigned before TotalNet reads them. In global mode the
        // line discounts are ignored: TotalTtc 1000 with TotalRemiseGlobal 50 gives TotalNet 950,
        // and an empty list gives -50.
        TotalRemise = IsRemiseGlobal
            ? TotalRemiseGlobal
            : Math.Round(details.Sum(e => LigneEntreeUpdater.Formules["TotalRemise"](e)), 2);
        TotalNet = IsRemiseGlobal
            ? Math.Round(TotalTtc - TotalRemiseGlobal, 2)
            : NetHorsRemiseGlobale();
        TotalPpa = Math.Round(details.Sum(e => LigneEntreeUpdater.Formules["TotalPpa"](e)), 2);
        TotalShp = Math.Round(details.Sum(e => LigneEntreeUpdater.Formules["TotalShp"](e)), 2);
        TotalVente = Math.Round(details.Sum(e => LigneEntreeUpdater.Formules["TotalVente"](e)), 2);
        TotalMargeReelle = Math.Round(details.Sum(e => LigneEntreeUpdater.Formules["TotalMargeReelle"](e)), 2);
        // No line formula exists for TotalMarge; as in the credit-note variant it is the real margin.
        TotalMarge = TotalMargeReelle;
        TotalMargeTheorique = Math.Round(details.Sum(e => LigneEntreeUpdater.Formules["TotalMargeTheorique"](e)), 2);
    }

    /// <summary>
    /// Reads each line's stored totals instead of formulas, treats null as no lines, enumerates the
    /// sequence once per sum and does not link the lines to this entry. Unlike the other overload,
    /// TotalRemise is always the summed line discounts, and the non-global TotalNet is the sum of
    /// line nets.
    /// </summary>
    public void UpdateTotals(IEnumerable<LigneAvoirSet>? detailsEntities)
    {
        detailsEntities = detailsEntities == null ? [] : detailsEntities;

        TotalHt = decimal.Round(detailsEntities.Sum(e => e.TotalHt), 2);
        TotalPpa = decimal.Round(detailsEntities.Sum(e => e.TotalPpa), 2);
        TotalMarge = decimal.Round(detailsEntities.Sum(e => e.TotalMargeReelle), 2);
        TotalMargeReelle = decimal.Round(detailsEntities.Sum(e => e.TotalMargeReelle), 2);
        TotalMargeTheorique = decimal.Round(detailsEntities.Sum(e => e.TotalMargeTheorique), 2);
        TotalShp = decimal.Round(detailsEntities.Sum(e => e.TotalShp), 2);
        TotalTtc = decimal.Round(detailsEntities.Sum(e => e.TotalTtc), 2);
        TotalTva = decimal.Round(detailsEntities.Sum(e => e.TotalTva), 2);
        TotalVente = decimal.Round(detailsEntities.Sum(e => e.TotalVente), 2);
        TotalRemise = decimal.Round(detailsEntities.Sum(e => e.TotalRemise), 2);
        // In global mode only the TTC sum is rounded, and the subtraction is not rounded again: a
        // sum of 1000.004 becomes 1000.00, and minus 12.345 it gives 987.655.
        TotalNet = IsRemiseGlobal
            ? decimal.Round(detailsEntities.Sum(e => e.TotalTtc), 2) - TotalRemiseGlobal
            : decimal.Round(detailsEntities.Sum(e => e.TotalNet), 2);
    }


    /// <summary>
    /// Leaves IsRemiseGlobal and TotalRemiseGlobal untouched. Each setter raises a notification,
    /// but none of them triggers a recomputation.
    /// </summary>
    public virtual void InitializeEntity()
    {
        TotalHt = TotalPpa = TotalMarge = TotalMargeReelle = TotalMargeTheorique = TotalNet = TotalRemise =
            TotalShp = TotalTtc = TotalTva = TotalVente = 0;
    }
}
