using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using System.Linq;
using System.Windows;

namespace DalvoNo.Core.Security.Services;

/// <summary>
/// Base class for secure ViewModels. Removes the ViewModel's views from their
/// regions when access to them is revoked.
/// </summary>
public abstract class SecureViewModelBase : BindableBase, ISecurityAware
{
    private readonly IRegionManager _regionManager;
    protected SecureViewModelBase(IRegionManager regionManager)
    {
        _regionManager = regionManager;
    }
   
    /// <summary>
    /// Handles revoked access by removing (or, failing that, deactivating)
    /// every view bound to this ViewModel.
    /// </summary>
    public virtual void OnAccessRevoked(string deniedResource)
    {
        // Deactivate or remove this ViewModel's views from any region it occupies
        foreach (var region in _regionManager.Regions)
        {
            // Only the first view per region whose DataContext is this instance is handled. Other
            // views bound to it in the same region stay.
            var view = region.Views
                .OfType<FrameworkElement>()
                .FirstOrDefault(v => ReferenceEquals(v.DataContext, this));

            if (view != null)
            {
                // If Remove throws, the view is deactivated instead. Any failure there is
                // swallowed so revocation continues with the remaining regions.
                try { region.Remove(view); }
                catch { try { region.Deactivate(view); } catch { } }
            }
        }
    }
}
