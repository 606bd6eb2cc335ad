/*
 * Records one inventory session with an opening date, an optional closing date, a total difference
 * and the employee who ran it; stored properties notify through SetProperty.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

public class InventairesSet : BindableBase, IPKable, IPKable<int>, IEmployeTracable
{
    #region Fields
    private int id;
    private int? employeSetId;
    private EmployeSet? employeSet;
    private DateTime dateOuverture;
    private DateTime? dateCloture;
    private decimal totalDiff;
    #endregion

    #region Properties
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
    /// Read-only and not mapped: shows "Admin" whenever the EmployeSet navigation is null, even if
    /// EmployeSetId has a value; otherwise it joins Nom and Prenom and trims, so Nom "Ali" with a
    /// null Prenom gives "Ali". Setting EmployeSet raises no change for this property.
    /// </summary>
    [NotMapped]
    public string EmployeAffichage => EmployeSet is null ? "Admin" : $"{EmployeSet.Nom} {EmployeSet.Prenom}".Trim();

    [SearchUI("Date ouverture")]
    public DateTime DateOuverture
    {
        get => dateOuverture;
        set => SetProperty(ref dateOuverture, value);
    }

    [SearchUI("Date cloture")]
    public DateTime? DateCloture
    {
        get => dateCloture;
        set => SetProperty(ref dateCloture, value);
    }

    public decimal TotalDiff
    {
        get => totalDiff;
        set => SetProperty(ref totalDiff, value);
    }
    #endregion
}
