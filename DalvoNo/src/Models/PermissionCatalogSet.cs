using Prism.Mvvm;

namespace DalvoNo.Models;

/// <summary>
/// Catalogue des modules de permissions disponibles.
/// La clé naturelle est le couple (Resource, Action).
/// </summary>
public class PermissionCatalogSet : BindableBase, DalvoNo.Core.Abstractions.IPKable<int>
{
    /// <summary>
    /// Uniqueness of (Resource, Action) is not enforced by this class; it must be enforced in the
    /// database or by callers.
    /// </summary>
    private int id;
    /// <summary>Clé primaire surrogate — clé naturelle = (Resource, Action).</summary>
    [System.ComponentModel.DataAnnotations.Key]
    public int Id
    {
        get { return id; }
        set { SetProperty(ref id, value); }
    }

    /// <summary>Ressource associée (ex. <c>"ordonnances"</c>).</summary>
    public string Resource { get; set; } = string.Empty;

    /// <summary>Action associée (ex. <c>"delivery"</c>).</summary>
    public string Action { get; set; } = string.Empty;
}
