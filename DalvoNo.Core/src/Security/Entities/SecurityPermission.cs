using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Core.Security.Entities;

/// <summary>
/// Optional EF Core entity: actual permissions stored in the database.
/// Connect in your DbContext if you need the basic role→permission mechanism.
/// </summary>
public class SecurityPermission : BindableBase, IPKable, IPKable<int>
{
    /// <summary>
    /// Id is not part of the key configured in ApplySecurityModel; the composite
    /// Resource/Action/RoleName key is.
    /// </summary>
    public int Id { get; set; }

    /// <summary>Permission resource name.</summary>
    public string Resource { get; set; } = null!;

    /// <summary>Operation action.</summary>
    public string Action { get; set; } = null!;

    /// <summary>Name of the role that was granted this permission (nullable).</summary>
    public string RoleName { get; set; }

    /// <summary>true — access granted; false — access denied.</summary>
    public bool Granted { get; set; } = true;
}

/// <summary>Generic user permission base class.</summary>
public abstract class SecurityUserPermission<TKey> : BindableBase, IPKable, IPKable<int>
{
    private int id;
    /// <summary>
    /// Column order 0 places Id first in the generated table.
    /// </summary>
    [Column(Order = 0)]
    public int Id { get => id; set => SetProperty(ref id, value); }

    public TKey UserId { get; set; } = default!;

    private bool granted;
    public bool Granted { get => granted; set => SetProperty(ref granted, value); }
}
