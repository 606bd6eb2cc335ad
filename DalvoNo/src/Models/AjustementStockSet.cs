/*
 * Records one stock adjustment as a bindable object. It links a stock-entry line, a depot and an
 * optional employee to an adjustment type, a date, the quantities before and after, their
 * difference, its value and a reason. Every setter goes through Prism's SetProperty, which raises
 * PropertyChanged only when the value actually changes. Three properties carry SearchUI labels so
 * search screens can offer them.
 */
using System;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;

namespace DalvoNo.Models;

/// <summary>
/// Trace d'un ajustement de stock : qui, quoi, comment et pourquoi la quantité a changé.
/// La quantité et le prix d'achat sont figés au moment de l'opération.
/// </summary>
public class AjustementStockSet : BindableBase, IPKable, IPKable<int>, IEmployeTracable
{
    private int id;
    private int ligneEntreeSetId;
    private LigneEntreeSet ligneEntreeSet;
    private int depotSetId;
    private DepotSet depotSet;
    /// <summary>
    /// Nullable, so an adjustment can be stored without any employee attached.
    /// </summary>
    private int? employeSetId;
    private EmployeSet employeSet;
    private TypeAjustementStock type;
    private DateTime date;
    private decimal qteAvant;
    private decimal qteApres;
    /// <summary>
    /// Nothing in this class derives the difference or its value from QteAvant and QteApres, so
    /// whoever fills them must keep them consistent.
    /// </summary>
    private decimal qteDiff;
    private decimal totalDiff;
    private string motif;

    public int Id { get => id; set => SetProperty(ref id, value); }

    /// <summary>
    /// The foreign-key id and its navigation object are set independently; assigning one does not
    /// update the other.
    /// </summary>
    public int LigneEntreeSetId { get => ligneEntreeSetId; set => SetProperty(ref ligneEntreeSetId, value); }
    public virtual LigneEntreeSet LigneEntreeSet { get => ligneEntreeSet; set => SetProperty(ref ligneEntreeSet, value); }

    public int DepotSetId { get => depotSetId; set => SetProperty(ref depotSetId, value); }
    public virtual DepotSet DepotSet { get => depotSet; set => SetProperty(ref depotSet, value); }

    /// <summary>Le gestionnaire qui a effectué l'ajustement.</summary>
    public int? EmployeSetId { get => employeSetId; set => SetProperty(ref employeSetId, value); }
    public virtual EmployeSet EmployeSet { get => employeSet; set => SetProperty(ref employeSet, value); }

    public TypeAjustementStock Type { get => type; set => SetProperty(ref type, value); }

    [SearchUI("Date")]
    public DateTime Date { get => date; set => SetProperty(ref date, value); }

    public decimal QteAvant { get => qteAvant; set => SetProperty(ref qteAvant, value); }
    public decimal QteApres { get => qteApres; set => SetProperty(ref qteApres, value); }

    [SearchUI("Qte différence")]
    public decimal QteDiff { get => qteDiff; set => SetProperty(ref qteDiff, value); }

    /// <summary>Valeur de l'ajustement.</summary>
    public decimal TotalDiff { get => totalDiff; set => SetProperty(ref totalDiff, value); }

    /// <summary>Motif de la régulation.</summary>
    [SearchUI("Motif")]
    public string Motif { get => motif; set => SetProperty(ref motif, value); }
}
