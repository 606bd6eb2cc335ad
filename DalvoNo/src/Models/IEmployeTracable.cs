namespace DalvoNo.Models;

/// <summary>
/// A row that records the employee who made it; new rows without one are stamped with the
/// current user on save.
/// </summary>
public interface IEmployeTracable
{
    int? EmployeSetId { get; set; }
}
