using System.Collections.ObjectModel;
using System.Windows.Controls;
using Prism.Commands;
using Prism.Mvvm;

namespace DalvoNo.Modules.Employes.Roles;

/// <summary>Une action accordable/refusable (Read/Create/Update/Delete) d'une ressource.</summary>
public class RolePermissionActionUI : BindableBase
{
    private bool _granted;
    public int PermissionId { get; set; }
    public string Action { get; set; }
    public bool Granted
    {
        get => _granted;
        // The callback runs only when the value really changes; setting the same value again does
        // not fire it.
        set { if (SetProperty(ref _granted, value)) OnChanged?.Invoke(this, value); }
    }

    /// <summary>Callback déclenché à chaque changement de valeur.</summary>
    public System.Action<RolePermissionActionUI, bool>? OnChanged { get; set; }
}

/// <summary>
/// Les actions d'une même ressource, regroupées avec un compteur d'actions accordées.
/// </summary>
public class RolePermissionGroupUI : BindableBase
{
    public ObservableCollection<RolePermissionActionUI> Actions { get; set; } = new();

    public RolePermissionGroupUI()
    {
        ToutCocherCommand = new DelegateCommand(() => Basculer(true));
        ToutDecocherCommand = new DelegateCommand(() => Basculer(false));
    }

    public string Resource { get; set; }
    public string? IconPath { get; set; }

    // Recalcul explicite via RafraichirCompteur().
    public string Compteur => $"{System.Linq.Enumerable.Count(Actions, a => a.Granted)} / {Actions.Count}";

    public void RafraichirCompteur() => RaisePropertyChanged(nameof(Compteur));

    /// <summary>Cocher/Décocher toutes les actions de la ressource en un clic.</summary>
    public System.Windows.Input.ICommand ToutCocherCommand { get; }
    public System.Windows.Input.ICommand ToutDecocherCommand { get; }

    private void Basculer(bool accorde)
    {
        // Each assignment goes through Granted, so OnChanged fires once per action that actually
        // changes, and Compteur is not refreshed here.
        foreach (var a in Actions) a.Granted = accorde;
    }
}

/// <summary>
/// Onglet "Permission des Roles" du panneau d'administration.
/// </summary>
public partial class RolePermissionView : TabItem
{
    public RolePermissionView()
    {
        InitializeComponent();
    }
}
