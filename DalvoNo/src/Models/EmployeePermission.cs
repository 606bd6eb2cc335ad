using DalvoNo.Core.Abstractions;

namespace DalvoNo.Models;

/// <summary>
/// A permission granted to, or withheld from (Granted false), one employee on top of the role.
/// </summary>
public class EmployeePermission : IPKable, IPKable<int>
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int PermissionId { get; set; }
    public bool Granted { get; set; } = true;
}
