using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalvoNo.Core.Security.Commands;
using DalvoNo.Core.Security.Services;

namespace DalvoNo.Core.Security.Guards;

/// <summary>
/// WPF Guard: controls UIElement visibility/state based on security permissions.
/// Enable via the <see cref="IsSecurityEnabled"/> attached property; the value is inherited
/// by child elements.
/// </summary>
public static class SecurityGuard
{
    // ── Initialization ────────────────────────────────────────────────────

    private static ISecurityService? _securityService;
    /// <summary>
    /// Guards the one-time class handler registration; the service reference itself is replaced on
    /// every call.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Per-type cache of the reflected Resource/Action properties, so reflection runs once per
    /// type; entries are never evicted.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, (PropertyInfo? Resource, PropertyInfo? Action)>
        _duckCache = new();

    /// <summary>
    /// Reads Resource and Action from any object.
    /// SecureCommandDecorator is handled directly (most common path).
    /// Any other type falls back to duck-typing discovery.
    /// </summary>
    private static (string? resource, string? action) ReadSecurityFromObject(object? obj)
    {
        // A null source yields no pair, which callers treat as "not secured": only an earlier
        // denial's state is removed.
        if (obj is null)
            return (null, null);

        // Fast path — SecureCommandDecorator (exact type, no duck-typing needed)
        if (obj is SecureCommandDecorator dec)
            return (dec.Resource, dec.Action);

        // Generic path — find public Resource / Action properties by duck-typing
        var type  = obj.GetType();
        // Either property may be null in the cached tuple; a type lacking one is cached as such
        // and always returns (null, null).
        var props = _duckCache.GetOrAdd(type, t =>
            (t.GetProperty("Resource", BindingFlags.Public | BindingFlags.Instance),
             t.GetProperty("Action",   BindingFlags.Public | BindingFlags.Instance)));

        var resProp = props.Resource;
        var actProp = props.Action;

        if (resProp is null || actProp is null)
            return (null, null);

        // Values are stringified, so enum-typed Resource/Action properties compare by their
        // ToString form.
        return (resProp.GetValue(obj)?.ToString(), actProp.GetValue(obj)?.ToString());
    }

    /// <summary>
    /// Calling again swaps the service and adds another weak SecurityChanged subscription, but
    /// class handlers are registered only once per process.
    /// </summary>
    public static void Initialize(ISecurityService securityService)
    {
        _securityService = securityService;

        // Class handlers cannot be unregistered, so registering twice would evaluate every Loaded
        // element twice.
        if (!_initialized)
        {
            _initialized = true;

            EventManager.RegisterClassHandler(
                typeof(FrameworkElement),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnElementLoaded));

            // ListViewItem also derives from FrameworkElement, so both Loaded handlers run for
            // items.
            EventManager.RegisterClassHandler(
                typeof(ListViewItem),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnListViewItemLoaded));
        }

        // Subscribe re-evaluation to security changes (WeakReference — no memory leak)
        WeakEventManager<ISecurityService, EventArgs>.AddHandler(
            securityService,
            nameof(ISecurityService.SecurityChanged),
            OnSecurityChanged);
    }

    // ── IsSecurityEnabled ─────────────────────────────────────────────────

    public static readonly DependencyProperty IsSecurityEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsSecurityEnabled",
            typeof(bool),
            typeof(SecurityGuard),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.Inherits,
                OnIsSecurityEnabledChanged));

    public static bool GetIsSecurityEnabled(DependencyObject obj) =>
        (bool)obj.GetValue(IsSecurityEnabledProperty);

    public static void SetIsSecurityEnabled(DependencyObject obj, bool value) =>
        obj.SetValue(IsSecurityEnabledProperty, value);

    private static void OnIsSecurityEnabledChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Attached to a non-FrameworkElement, the property is stored but has no effect.
        if (d is not FrameworkElement fe) return;

        // Turning the flag off does not restore Visibility or IsEnabled already forced by an
        // earlier denial.
        if ((bool)e.NewValue)
            EvaluateSecurity(fe);
    }

    // ── Resource (attached property) ──────────────────────────────────────

    public static readonly DependencyProperty ResourceProperty =
        DependencyProperty.RegisterAttached(
            "Resource",
            typeof(string),
            typeof(SecurityGuard),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.Inherits,
                OnSecurityPropertyChanged));

    public static string? GetResource(DependencyObject obj) =>
        (string?)obj.GetValue(ResourceProperty);

    public static void SetResource(DependencyObject obj, string? value) =>
        obj.SetValue(ResourceProperty, value);

    // ── Action (attached property) ────────────────────────────────────────

    public static readonly DependencyProperty ActionProperty =
        DependencyProperty.RegisterAttached(
            "Action",
            typeof(string),
            typeof(SecurityGuard),
            new FrameworkPropertyMetadata(
                null,
                OnSecurityPropertyChanged));

    public static string? GetAction(DependencyObject obj) =>
        (string?)obj.GetValue(ActionProperty);

    public static void SetAction(DependencyObject obj, string? value) =>
        obj.SetValue(ActionProperty, value);

    // ── Policy (attached property) ────────────────────────────────────────

    public static readonly DependencyProperty PolicyProperty =
        DependencyProperty.RegisterAttached(
            "Policy",
            typeof(SecurityPolicy),
            typeof(SecurityGuard),
            new PropertyMetadata(
                SecurityPolicy.Collapse,
                OnSecurityPropertyChanged));

    public static SecurityPolicy GetPolicy(DependencyObject obj) =>
        (SecurityPolicy)obj.GetValue(PolicyProperty);

    public static void SetPolicy(DependencyObject obj, SecurityPolicy value) =>
        obj.SetValue(PolicyProperty, value);

    // ── Applying permissions ──────────────────────────────────────────────

    private static void OnSecurityPropertyChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Resource, Action or Policy set before IsSecurityEnabled is true is picked up later by
        // the Loaded or enable handlers.
        if (d is not FrameworkElement fe) return;
        if (!GetIsSecurityEnabled(fe)) return;

        EvaluateSecurity(fe);
    }

    /// <summary>
    /// Evaluates security for every loaded FrameworkElement that has IsSecurityEnabled set
    /// (directly or by inheritance).
    /// </summary>
    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;

        // Only act if security is enabled for the element
        if (!GetIsSecurityEnabled(fe)) return;

        // Re-evaluate when DataContext changes (command → decorator swap)
        fe.DataContextChanged -= OnDataContextChanged;
        // Removing first keeps exactly one subscription when an element is loaded repeatedly, for
        // example on tab switches.
        fe.DataContextChanged += OnDataContextChanged;

        // Defer — evaluate once bindings have been applied.
        fe.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.DataBind,
            () => EvaluateSecurity(fe));
    }

    /// <summary>
    /// Deferred to DataBind priority so a command bound through the new DataContext is resolved
    /// before it is read.
    /// </summary>
    private static void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        fe.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.DataBind,
            () => EvaluateSecurity(fe));
    }

    // ── ListView item handling ────────────────────────────────────────────

    // Items of a ListView with IsSecurityEnabled are evaluated from their own DataContext.
    private static void OnListViewItemLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ListViewItem lvi) return;
        // Items are checked only when their owning ListView has the flag, not by the item's own
        // inherited value.
        if (!IsInsideSecuredListView(lvi)) return;

        EvaluateListViewItem(lvi);

        // Re-evaluate on item DataContext change (recycling)
        lvi.DataContextChanged -= OnListViewItemDataContextChanged;
        // Recycled containers receive a new DataContext without reloading, so this handler keeps
        // them in step.
        lvi.DataContextChanged += OnListViewItemDataContextChanged;
    }

    private static void OnListViewItemDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is ListViewItem lvi && IsInsideSecuredListView(lvi))
            EvaluateListViewItem(lvi);
    }

    /// <summary>
    /// Stops at the nearest ListView ancestor; an outer secured ListView is ignored if an inner one
    /// is found first.
    /// </summary>
    private static bool IsInsideSecuredListView(ListViewItem lvi)
    {
        // Walk visual tree: ListViewItem → ItemsHost → ListView
        DependencyObject? parent = VisualTreeHelper.GetParent(lvi);
        while (parent is not null)
        {
            if (parent is ListView lv)
                return GetIsSecurityEnabled(lv);

            parent = VisualTreeHelper.GetParent(parent);
        }
        return false;
    }

    /// <summary>
    /// Evaluates SecurityGuard for a ListViewItem.
    /// Reads Resource/Action from the item's DataContext.
    /// </summary>
    private static void EvaluateListViewItem(ListViewItem lvi)
    {
        if (_securityService is null) return;

        (string? resource, string? action) = ReadSecurityFromObject(lvi.DataContext);

        // Items whose data has no usable Resource/Action lose any state an earlier denial applied.
        if (resource is null || action is null)
        {
            ApplyPolicy(lvi, true, GetPolicy(lvi));
            return;
        }

        bool granted = _securityService.CanExecute(resource, action);
        ApplyPolicy(lvi, granted, GetPolicy(lvi));
    }

    /// <summary>
    /// Only the main window tree is swept; elements in other windows are refreshed only on their
    /// own Loaded or DataContext events.
    /// </summary>
    private static void OnSecurityChanged(object? sender, EventArgs e)
    {
        // Post a whole-tree sweep of the main window (not Send — must not block).
        Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.DataBind,
            () => ReEvaluateVisualTree(Application.Current?.MainWindow));
    }

    /// <summary>
    /// Recursively walks the visual tree and re-evaluates SecurityGuard for all elements.
    /// ListViewItem is checked BEFORE FrameworkElement — logic path distinct.
    /// </summary>
    private static void ReEvaluateVisualTree(DependencyObject? root)
    {
        // Visits every visual descendant, so cost grows with the whole tree on each permission
        // change.
        if (root is null) return;

        // Must check before FrameworkElement — ListViewItem is evaluated only
        // when its ListView has IsSecurityEnabled.
        if (root is ListViewItem lvi)
        {
            // The item branch skips the element-level evaluation, so an item's own attached
            // Resource/Action are not used during a sweep.
            if (IsInsideSecuredListView(lvi))
                EvaluateListViewItem(lvi);
        }
        else if (root is FrameworkElement fe && GetIsSecurityEnabled(fe))
        {
            EvaluateSecurity(fe);
        }

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
            ReEvaluateVisualTree(VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Only a complete pair counts at each level; a Resource set without an Action falls through to
    /// the command and the DataContext.
    /// </summary>
    private static void EvaluateSecurity(FrameworkElement element)
    {
        if (_securityService is null) return;

        // 3-level resource/action search:
        //   1. Explicit attached property values
        //   2. ICommand (Button.Command / MenuItem.Command)
        //   3. DataContext — its Resource/Action properties
        string? resource = GetResource(element);
        string? action   = GetAction(element);

        if (resource is null || action is null)
        {
            // Level 2: explicit ICommand property (Button.Command, MenuItem.Command)
            // ReadSecurityFromObject handles SecureCommandDecorator directly (fast path)
            // and any custom type via duck-typing cache (extensibility).
            (resource, action) = ReadSecurityFromObject(GetBoundCommand(element));

            // Level 3: DataContext
            if (resource is null || action is null)
            {
                (resource, action) = ReadSecurityFromObject(element.DataContext);
            }

            // No pair found at any level means only an earlier denial's state is removed.
            if (resource is null || action is null)
            {
                ApplyPolicy(element, true, GetPolicy(element));
                return;
            }
        }

        bool granted = _securityService.CanExecute(resource, action);
        ApplyPolicy(element, granted, GetPolicy(element));
    }

    /// <summary>Gets the bound ICommand from Button or MenuItem.</summary>
    private static ICommand? GetBoundCommand(FrameworkElement element) => element switch
    {
        System.Windows.Controls.Primitives.ButtonBase btn => btn.Command,
        MenuItem mi => mi.Command,
        _ => null
    };

    // Holds the property (Visibility or IsEnabled) that a denial set, so a grant clears only that one.
    private static readonly DependencyProperty DeniedPropertyProperty =
        DependencyProperty.RegisterAttached(
            "DeniedProperty",
            typeof(DependencyProperty),
            typeof(SecurityGuard),
            new PropertyMetadata(null));

    private static void ApplyPolicy(FrameworkElement element, bool granted, SecurityPolicy policy)
    {
        if (granted)
        {
            // Clearing rather than setting Visible restores styled or bound values that the denial
            // overwrote.
            if (element.GetValue(DeniedPropertyProperty) is DependencyProperty denied)
            {
                element.ClearValue(denied);
                element.ClearValue(DeniedPropertyProperty);
            }
        }
        else
        {
            element.SetValue(DeniedPropertyProperty,
                policy == SecurityPolicy.Disable ? UIElement.IsEnabledProperty : UIElement.VisibilityProperty);
            switch (policy)
            {
                case SecurityPolicy.Disable:
                    // Each policy sets only one property, so changing Policy while denied can
                    // leave the previous policy's effect in place.
                    element.IsEnabled = false;
                    break;
                case SecurityPolicy.Hide:
                    element.Visibility = Visibility.Hidden;
                    break;
                default: // Collapse
                    element.Visibility = Visibility.Collapsed;
                    break;
            }
        }
    }
}
