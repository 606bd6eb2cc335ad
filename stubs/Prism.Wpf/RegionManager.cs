// Stand-in for Prism.Regions.RegionManager (Prism.Wpf package): the RegionName attached property, the region
// adapters for ContentControl and Selector (TabControl) hosts, and view navigation. Written from DalvoNo's callers.
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    public class RegionManager : IRegionManager
    {
        readonly IContainerProvider _container;
        readonly IRegionBehaviorFactory _behaviors;

        public RegionManager(IContainerProvider container, IRegionBehaviorFactory behaviors)
        {
            _container = container;
            _behaviors = behaviors;
        }

        public IRegionCollection Regions { get; } = new RegionCollection();

        #region RegionName attached property

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static string GetRegionName(DependencyObject obj) => (string)obj.GetValue(RegionNameProperty);
        public static void SetRegionName(DependencyObject obj, string value) => obj.SetValue(RegionNameProperty, value);

        /// <summary>Makes the control a region of the application's region manager (the one in the container).</summary>
        static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(d) || e.NewValue is not string name) return;
            // Here the region is built and registered as soon as the name is set, in the manager
            // resolved from the container; Prism delays creating the region until the host is
            // loaded.
            var manager = ContainerLocator.Container.Resolve<IRegionManager>();
            // Only Selector and ContentControl hosts are adapted and any other control throws,
            // while Prism also has an adapter for a plain ItemsControl.
            var region = d switch
            {
                Selector s => AdaptSelector(s, name),
                ContentControl c => AdaptContentControl(c, name),
                _ => throw new InvalidOperationException($"No region adapter for {d.GetType()}.")
            };
            manager.Regions.Add(region);
            if (manager is RegionManager rm)
                foreach (var key in rm._behaviors)
                    region.Behaviors.Add(key, rm._behaviors.CreateFromKey(key));
        }

        /// <summary>A content control shows the region's active view.</summary>
        static Region AdaptContentControl(ContentControl control, string name)
        {
            var region = new Region(name, singleActiveView: true);
            region.ActiveViews.CollectionChanged += (_, _) => control.Content = region.ActiveViews.FirstOrDefault();
            return region;
        }

        /// <summary>A selector (TabControl) lists the region's views and selects the active one.</summary>
        static Region AdaptSelector(Selector control, string name)
        {
            var region = new Region(name, singleActiveView: true);
            region.Views.CollectionChanged += (_, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Reset) control.Items.Clear();
                foreach (var v in e.OldItems?.Cast<object>() ?? []) control.Items.Remove(v);
                foreach (var v in e.NewItems?.Cast<object>() ?? []) control.Items.Add(v);
            };
            region.ActiveViews.CollectionChanged += (_, _) => control.SelectedItem = region.ActiveViews.FirstOrDefault();
            control.SelectionChanged += (_, e) =>
            {
                if (!ReferenceEquals(e.OriginalSource, control)) return;
                foreach (var v in e.AddedItems.Cast<object>())
                    if (region.Views.Contains(v)) region.Activate(v);
            };
            return region;
        }

        #endregion

        public void RequestNavigate(string regionName, string source)
            => RequestNavigate(regionName, source, null!, null!);

        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
            => RequestNavigate(regionName, source, null!, navigationParameters);

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback)
            => RequestNavigate(regionName, source, navigationCallback, null!);

        /// <summary>Shows the view named <paramref name="source"/> in the region: an existing one that accepts the
        /// navigation (IsNavigationTarget), else a new one from the container with its view model.</summary>
        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            var context = new NavigationContext(Regions.ContainsRegionWithName(regionName) ? Regions[regionName] : null, source, navigationParameters);
            try
            {
                var region = context.Region ?? throw new InvalidOperationException($"No region named '{regionName}'.");
                var view = region.Views.FirstOrDefault(v => v.GetType().Name == source && Targets(v).All(t => t.IsNavigationTarget(context)));
                if (view is null)
                {
                    view = _container.Resolve(typeof(object), source);
                    if (view is FrameworkElement { DataContext: null })
                        ViewModelLocationProvider.AutoWireViewModelChanged(view, ViewModelLocator.SetDataContext);
                }
                // Here active views are not asked to confirm through IConfirmNavigationRequest and
                // no navigation journal is kept, both of which Prism does.
                foreach (var active in region.ActiveViews.ToList())
                    if (!ReferenceEquals(active, view))
                        foreach (var t in Targets(active)) t.OnNavigatedFrom(context);
                region.Add(view);
                region.Activate(view);
                foreach (var t in Targets(view)) t.OnNavigatedTo(context);
                navigationCallback?.Invoke(new NavigationResult(context, true));
            }
            catch (Exception ex)
            {
                if (navigationCallback is null) Trace.TraceError($"Navigation to '{source}' in '{regionName}' failed: {ex}");
                else navigationCallback(new NavigationResult(context, ex));
            }
        }

        /// <summary>The view and its view model, where they are INavigationAware.</summary>
        static IEnumerable<INavigationAware> Targets(object view)
        {
            if (view is INavigationAware v) yield return v;
            if (view is FrameworkElement { DataContext: INavigationAware vm } && !ReferenceEquals(vm, view)) yield return vm;
        }
    }
}
