/*
 * Keeps the close callbacks used when a view whose view model carries [SecureResource] is denied
 * Read, and builds a diagnostic snapshot of every Prism region. Actions are registered fluently,
 * either per region name or once globally, and are read back through the internal TryGet methods.
 * Diagnose walks each region's views, resolves the view model's resource through a static cache
 * shared by all instances, and asks ISecurityService about Read. The diagnostic classes below
 * carry and format the result.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows;
using Prism.Ioc;
using Prism.Regions;
using DalvoNo.Core.Security.Attributes;

namespace DalvoNo.Core.Security.Services;

/// <summary>
/// Global Prism region navigation security.
///
/// Holds the close actions registered per region (or globally) for views whose
/// [SecureResource] denies Read, and provides a diagnostic report of all regions.
/// </summary>
public sealed class RegionSecurityMonitor
{
    /// <summary>
    /// Caches null as well, so undecorated view model types are reflected only once. Being static,
    /// it is shared across all monitors.
    /// </summary>
    internal static readonly ConcurrentDictionary<Type, string?> ResourceCache = new();

    private readonly IRegionManager      _regionManager;
    private readonly ISecurityService    _security;
    /// <summary>
    /// Keyed by region name. Registering a name again replaces its action, and a second global
    /// registration likewise replaces the first.
    /// </summary>
    private readonly ConcurrentDictionary<string, Action<ViewCloseContext>> _closeActions = new();
    private Action<ViewCloseContext>? _globalCloseAction;

    public RegionSecurityMonitor(IRegionManager regionManager, ISecurityService security)
    {
        _regionManager = regionManager;
        _security      = security;
    }

    public RegionSecurityMonitor RegisterCloseAction(string regionName, Action<ViewCloseContext> action)
    {
        _closeActions[regionName] = action;
        return this;
    }

    public RegionSecurityMonitor RegisterGlobalCloseAction(Action<ViewCloseContext> action)
    {
        _globalCloseAction = action;
        return this;
    }

    internal bool TryGetCloseAction(string regionName, out Action<ViewCloseContext>? action)
    {
        return _closeActions.TryGetValue(regionName, out action);
    }

    internal bool TryGetGlobalCloseAction(out Action<ViewCloseContext>? action)
    {
        action = _globalCloseAction;
        return action is not null;
    }

    /// <summary>
    /// Forensic diagnostic — call from a debugger breakpoint to verify behaviour.
    /// </summary>
    public DiagnosticReport Diagnose()
    {
        var report = new DiagnosticReport
        {
            RegisteredActions = _closeActions.Keys.ToList(),
            HasGlobalAction   = _globalCloseAction is not null,
            Regions           = new List<RegionDiagnostic>()
        };

        foreach (var region in _regionManager.Regions)
        {
            // HasBehavior matches only the exact key DalvoNoSecureRegionBehavior, so a behavior
            // added under another key reports false.
            var regionDiag = new RegionDiagnostic
            {
                RegionName    = region.Name,
                HasBehavior   = region.Behaviors.ContainsKey("DalvoNoSecureRegionBehavior"),
                Views         = new List<ViewDiagnostic>()
            };

            foreach (var obj in region.Views)
            {
                // Only FrameworkElement views yield a DataContext. Other views get a null view
                // model and are treated as unmonitored.
                var vm               = (obj as FrameworkElement)?.DataContext;
                var vmType           = vm?.GetType();
                var resource         = vmType is not null ? GetCachedResource(vmType) : null;
                // A view without a resource counts as readable, so only decorated view models
                // reach the security service.
                var canRead          = resource is null || _security.CanExecute(resource, "Read");
                // For example, a view model with resource Orders that is denied Read, with no
                // actions registered and not ISecurityAware, reports WouldBeRemoved true and
                // CloseActionFound false.
                var willBeRemoved    = resource is not null && !canRead;
                // Computed for every decorated view whether or not Read is denied, and any one of
                // the three paths is enough to make it true.
                var closeActionFound = resource is not null
                    && (_closeActions.ContainsKey(region.Name)
                        || _globalCloseAction is not null
                        || vm is ISecurityAware);

                regionDiag.Views.Add(new ViewDiagnostic
                {
                    ViewType          = obj.GetType().Name,
                    ViewModelType     = vmType?.Name ?? "(null)",
                    SecureResource    = resource ?? "(none — not monitored)",
                    IsSecurityAware   = vm is ISecurityAware,
                    CanRead           = canRead,
                    WouldBeRemoved    = willBeRemoved,
                    CloseActionFound  = closeActionFound
                });
            }

            report.Regions.Add(regionDiag);
        }

        return report;
    }

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention, but each run yields the same
    /// value for a given type.
    /// </summary>
    private static string? GetCachedResource(Type vmType)
        => ResourceCache.GetOrAdd(vmType,
               t => t.GetCustomAttribute<SecureResourceAttribute>(inherit: true)?.ResourceName);
}

// ── Diagnostic types ──────────────────────────────────────────────────────────

public sealed class DiagnosticReport
{
    public List<string>          RegisteredActions { get; init; } = [];
    public bool                  HasGlobalAction   { get; init; }
    public List<RegionDiagnostic> Regions          { get; init; } = [];

    public override string ToString()
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine("[RegionSecurityMonitor]");
        // DefaultIfEmpty makes an empty registration list print as (none).
        b.AppendLine($"  Registered region actions : {string.Join(", ", RegisteredActions.DefaultIfEmpty("(none)"))}");
        b.AppendLine($"  Global action registered  : {HasGlobalAction}");

        foreach (var r in Regions)
        {
            b.AppendLine($"  Region [{r.RegionName}] — SecureRegionBehavior attached: {r.HasBehavior} — {r.Views.Count} view(s)");
            foreach (var v in r.Views)
            {
                b.AppendLine($"    View           : {v.ViewType}");
                b.AppendLine($"    ViewModel      : {v.ViewModelType}");
                b.AppendLine($"    Resource       : {v.SecureResource}");
                b.AppendLine($"    ISecurityAware : {v.IsSecurityAware}");
                b.AppendLine($"    CanRead        : {v.CanRead}");
                b.AppendLine($"    Would remove   : {v.WouldBeRemoved}");
                // A false flag is printed as the default path label instead of the word False.
                b.AppendLine($"    Close path     : {(v.CloseActionFound ? "found" : "default (region.Remove)")}");
            }
        }

        return b.ToString();
    }
}

/// <summary>
/// One entry per region, holding the views present when Diagnose ran.
/// </summary>
public sealed class RegionDiagnostic
{
    public string                RegionName  { get; init; } = string.Empty;
    public bool                  HasBehavior { get; init; }
    public List<ViewDiagnostic>  Views       { get; init; } = [];
}

public sealed class ViewDiagnostic
{
    public string ViewType          { get; init; } = string.Empty;
    public string ViewModelType     { get; init; } = string.Empty;
    /// <summary>
    /// Holds placeholder text rather than null for views that have no resource.
    /// </summary>
    public string SecureResource    { get; init; } = string.Empty;
    public bool   IsSecurityAware   { get; init; }
    public bool   CanRead           { get; init; }
    public bool   WouldBeRemoved    { get; init; }
    public bool   CloseActionFound  { get; init; }
}
