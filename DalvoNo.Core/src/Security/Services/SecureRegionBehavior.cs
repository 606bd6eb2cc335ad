using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using Prism.Regions;
using DalvoNo.Core.Security.Attributes;

namespace DalvoNo.Core.Security.Services;

/// <summary>
/// Per-region behavior that re-evaluates the security of every attached
/// view whenever the user's permissions change.
///
/// Ce behavior s'abonne à <see cref="Services.ISecurityService.SecurityChanged"/>
/// et ferme chaque vue attachée à la région quand l'utilisateur courant ne
/// peut plus accéder à la ressource sécurisée du ViewModel.
/// </summary>
public sealed class SecureRegionBehavior : RegionBehavior
{
    /// <summary>
    /// Registry key under which this behavior is added to a region; it must not collide with other
    /// behavior keys on the same region.
    /// </summary>
    public const string BehaviorKey = "DalvoNoSecureRegionBehavior";

    private readonly Services.ISecurityService _security;
    private readonly RegionSecurityMonitor _monitor;

    public SecureRegionBehavior(Services.ISecurityService security, RegionSecurityMonitor monitor)
    {
        _security = security;
        _monitor = monitor;
    }

    protected override void OnAttach()
    {
        // Weak subscription so the long-lived security service does not keep this behavior, its
        // region and their views alive after the region goes away.
        WeakEventManager<Services.ISecurityService, EventArgs>.AddHandler(_security, nameof(Services.ISecurityService.SecurityChanged), OnSecurityChanged);

        Region.Views.CollectionChanged += OnViewsChanged;
    }

    private void OnViewsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions need a check; removals, moves and resets leave no new view whose access
        // is still unknown.
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewItems is null)
        {
            return;
        }

        // Dispatch en priorité DataBind : la vérification s'exécute une fois
        // la vue ajoutée à la région.
        Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.DataBind,
            new Action(() =>
            {
                // The closure captures the event args, so the views checked are exactly those
                // added by this change, even if more arrive before the dispatch runs.
                foreach (object view in e.NewItems)
                {
                    EnforceViewAccess(view);
                }
            }));
    }

    private void OnSecurityChanged(object? sender, EventArgs e)
    {
        // Exécutée au Dispatcher pour s'appliquer après les changements
        // d'UI en cours.
        Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(EnforceAllViewsAccess));
    }

    /// <summary>
    /// Rétro-balaye TOUTES les vues déjà attachées à la région — utile quand
    /// les droits changent sans que la collection des vues change pour autant.
    /// </summary>
    private void EnforceAllViewsAccess()
    {
        // A snapshot is taken because a close action may remove views from the region while the
        // loop runs.
        foreach (object view in Region.Views.Cast<object>().ToArray())
        {
            EnforceViewAccess(view);
        }
    }

    private void EnforceViewAccess(object view)
    {
        string? deniedResource = GetDeniedResource(view);
        if (deniedResource is null)
        {
            return;
        }

        // Convention : les ViewModels peuvent implémenter ISecurityAware pour
        // executer une logique personnalisée.
        // À défaut on utilise une "close action" enregistrée pour cette
        // région ou globale — sinon on fait Remove par défaut.
        object? viewModel = GetViewModel(view);

        // 1) ISecurityAware sur le ViewModel prime.
        if (viewModel is ISecurityAware aware)
        {
            // When the ViewModel handles revocation itself, no close action runs and the view
            // stays in the region unless the ViewModel removes it.
            aware.OnAccessRevoked(deniedResource);
            return;
        }

        var ctx = new ViewCloseContext
        {
            Region = Region,
            View = view,
            ViewModel = viewModel,
            DeniedResource = deniedResource,
        };

        // 2) Action enregistrée spécifiquement pour cette région.
        if (_monitor.TryGetCloseAction(Region.Name, out Action<ViewCloseContext>? regionAction))
        {
            // A region-specific action takes precedence over the global one; only one action ever
            // runs per view.
            regionAction(ctx);
            return;
        }

        // 3) Action globale.
        if (_monitor.TryGetGlobalCloseAction(out Action<ViewCloseContext>? globalAction))
        {
            globalAction(ctx);
            return;
        }

        // 4) Défaut : Remove la vue.
        ctx.RemoveDefault();
    }

    private string? GetDeniedResource(object view)
    {
        object? vm = GetViewModel(view);
        if (vm is null)
        {
            return null;
        }

        // Cache global Type → ressource sécurisée : pas de Reflection
        // repétée à chaque CollectionChanged/SecurityChanged.
        string? resource = RegionSecurityMonitor.ResourceCache.GetOrAdd(
            vm.GetType(),
            static t => t.GetCustomAttribute<SecureResourceAttribute>(true)?.ResourceName);
        // Types without the attribute are cached as null too, so unsecured ViewModels are never
        // denied and never reflected on twice.
        if (resource is null)
        {
            return null;
        }

        // Pour l'affichage dans la région on requiert uniquement la
        // permission Read.
        return _security.CanExecute(resource, "Read") ? null : resource;
    }

    private static object? GetViewModel(object view)
    {
        // Views that are not FrameworkElements, or have no DataContext, yield null and so are
        // never closed.
        return (view as FrameworkElement)?.DataContext;
    }
}
