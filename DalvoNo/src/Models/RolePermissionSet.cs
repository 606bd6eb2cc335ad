/*
 * Links one role to one permission through the RoleId and PermissionId foreign keys.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

public class RolePermissionSet : BindableBase, IPKable, IPKable<int>
{
    [Key]
    public int Id { get; set; }
    public int RoleId { get; set; }
    public int PermissionId { get; set; }

    [ForeignKey("RoleId")]
    public virtual RoleSet Role { get; set; }

    [ForeignKey("PermissionId")]
    public virtual PermissionCatalogSet Permission { get; set; }

    /// <summary>
    /// A new link defaults to Granted true unless it is set otherwise.
    /// </summary>
    public bool Granted { get; set; } = true;
}
