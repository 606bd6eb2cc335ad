// Stand-in for Prism.Regions' region abstractions (Prism.Core/Prism.Wpf packages), written from DalvoNo's
// callers. Views are plain objects here; the WPF RegionManager and region adapters are in Prism.Wpf.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Prism.Ioc;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
        void RequestNavigate(string regionName, string source);
        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters);
        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback);
        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }
        bool ContainsRegionWithName(string regionName);
        void Add(IRegion region);
        bool Remove(string regionName);
    }

    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
        bool Contains(object value);
    }

    public interface IRegion
    {
        string Name { get; }
        /// <summary>All views added to the region.</summary>
        IViewsCollection Views { get; }
        /// <summary>The views shown (one for a content region, the selected tab for a tab region).</summary>
        IViewsCollection ActiveViews { get; }
        IRegionBehaviorCollection Behaviors { get; }
        void Add(object view);
        void Remove(object view);
        void Activate(object view);
        void Deactivate(object view);
    }

    public interface IRegionBehavior
    {
        IRegion Region { get; set; }
        void Attach();
    }

    public interface IRegionBehaviorCollection : IEnumerable<KeyValuePair<string, IRegionBehavior>>
    {
        void Add(string key, IRegionBehavior regionBehavior);
        bool ContainsKey(string key);
        IRegionBehavior this[string key] { get; }
    }

    /// <summary>The behaviors every new region gets, by key.</summary>
    public interface IRegionBehaviorFactory : IEnumerable<string>
    {
        void AddIfMissing(string behaviorKey, Type behaviorType);
        bool ContainsKey(string behaviorKey);
        IRegionBehavior CreateFromKey(string key);
    }

    /// <summary>Base of a region behavior: OnAttach runs once the behavior has its Region.</summary>
    public abstract class RegionBehavior : IRegionBehavior
    {
        public IRegion Region { get; set; } = null!;
        public bool IsAttached { get; private set; }

        public void Attach()
        {
            if (Region is null) throw new InvalidOperationException("The behavior has no Region.");
            IsAttached = true;
            OnAttach();
        }

        protected abstract void OnAttach();
    }

    /// <summary>Creates the registered behaviors through the container.</summary>
    public class RegionBehaviorFactory : IRegionBehaviorFactory
    {
        readonly IContainerProvider _container;
        readonly Dictionary<string, Type> _types = new();

        public RegionBehaviorFactory(IContainerProvider container) => _container = container;

        public void AddIfMissing(string behaviorKey, Type behaviorType)
        {
            if (!typeof(IRegionBehavior).IsAssignableFrom(behaviorType))
                throw new ArgumentException($"{behaviorType} is not an IRegionBehavior.", nameof(behaviorType));
            _types.TryAdd(behaviorKey, behaviorType);
        }

        public bool ContainsKey(string behaviorKey) => _types.ContainsKey(behaviorKey);

        public IRegionBehavior CreateFromKey(string key) => (IRegionBehavior)_container.Resolve(_types[key]);

        public IEnumerator<string> GetEnumerator() => _types.Keys.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A named set of views with the active ones; single-active regions keep one active view.</summary>
    public class Region : IRegion
    {
        readonly ViewsCollection _views = new(), _active = new();
        readonly RegionBehaviorCollection _behaviors;

        public Region(string name, bool singleActiveView)
        {
            Name = name;
            SingleActiveView = singleActiveView;
            _behaviors = new RegionBehaviorCollection(this);
        }

        public string Name { get; }
        public bool SingleActiveView { get; }
        public IViewsCollection Views => _views;
        public IViewsCollection ActiveViews => _active;
        public IRegionBehaviorCollection Behaviors => _behaviors;

        public void Add(object view)
        {
            if (!_views.Contains(view)) _views.Add(view);
        }

        public void Remove(object view)
        {
            Deactivate(view);
            _views.Remove(view);
        }

        public void Activate(object view)
        {
            if (!_views.Contains(view)) throw new ArgumentException("The view is not in the region.", nameof(view));
            if (_active.Contains(view)) return;
            if (SingleActiveView)
                foreach (var other in _active.ToList()) _active.Remove(other);
            _active.Add(view);
        }

        public void Deactivate(object view) => _active.Remove(view);

        sealed class ViewsCollection : ObservableCollection<object>, IViewsCollection { }

        sealed class RegionBehaviorCollection(IRegion region) : IRegionBehaviorCollection
        {
            readonly Dictionary<string, IRegionBehavior> _items = new();

            /// <summary>Gives the behavior its region and attaches it.</summary>
            public void Add(string key, IRegionBehavior regionBehavior)
            {
                _items.Add(key, regionBehavior);
                regionBehavior.Region = region;
                regionBehavior.Attach();
            }

            public bool ContainsKey(string key) => _items.ContainsKey(key);
            public IRegionBehavior this[string key] => _items[key];
            public IEnumerator<KeyValuePair<string, IRegionBehavior>> GetEnumerator() => _items.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
