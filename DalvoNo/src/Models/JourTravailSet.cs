/*
 * Describes one employee's working day with up to two shifts, each a nullable start and end time;
 * only the four shift times raise PropertyChanged, while Id, EmployeSetId, EmployeSet and Jour are
 * plain auto-properties.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;
public class JourTravailSet : BindableBase , IPKable , IPKable<int>
{
    private TimeSpan? shift1Debut;
    private TimeSpan? shift1Fin;
    private TimeSpan? shift2Debut;
    private TimeSpan? shift2Fin;

    public int Id { get; set; }
    public int EmployeSetId { get; set; }
    public virtual EmployeSet? EmployeSet { get; set; }
    public DayOfWeek Jour { get; set; }
        
    public TimeSpan? Shift1Debut { 
        get => shift1Debut; 
        set => SetProperty(ref shift1Debut, value);
    }
    public TimeSpan? Shift1Fin { 
        get => shift1Fin; 
        set => SetProperty(ref shift1Fin, value); 
    }
    public TimeSpan? Shift2Debut { 
        get => shift2Debut; 
        set => SetProperty(ref shift2Debut, value); 
    }
    public TimeSpan? Shift2Fin { 
        get => shift2Fin; 
        set => SetProperty(ref shift2Fin, value); 
    }

    /// <summary>
    /// These three name fields are not mapped to storage and have internal setters, so only code in
    /// the same assembly can fill them.
    /// </summary>
    [NotMapped]
    public string? EmployeNom { get; internal set; }
    [NotMapped]
    public string? EmployePrenom { get; internal set; }
    [NotMapped]
    public string? EmployeNomComplet { get; internal set; }
}
