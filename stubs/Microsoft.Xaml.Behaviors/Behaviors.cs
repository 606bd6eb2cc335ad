// Stand-in for Microsoft.Xaml.Behaviors (Microsoft.Xaml.Behaviors.Wpf package): Behavior, Behavior<T>,
// BehaviorCollection and Interaction.Behaviors, written from DalvoNo's callers.
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/xaml/behaviors", "b")]

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>A piece of behavior attached to one element: OnAttached when it is attached, OnDetaching before it leaves.</summary>
    public abstract class Behavior : Animatable
    {
        readonly Type _associatedType;

        protected Behavior(Type associatedType) => _associatedType = associatedType;

        /// <summary>
        /// This is public in this stub; the library keeps it protected.
        /// </summary>
        public DependencyObject? AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, AssociatedObject)) return;
            if (AssociatedObject is not null) throw new InvalidOperationException("The behavior is attached already.");
            if (!_associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"{GetType().Name} attaches to {_associatedType.Name}, not {dependencyObject.GetType().Name}.");
            AssociatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject is null) return;
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType())!;
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T)) { }

        public new T AssociatedObject => (T)base.AssociatedObject!;
    }

    /// <summary>The behaviors of one element; adding attaches, removing detaches.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        internal BehaviorCollection(DependencyObject owner)
        {
            ((INotifyCollectionChanged)this).CollectionChanged += (_, e) =>
            {
                // A Clear raises a Reset that carries no OldItems, so this stub leaves cleared
                // behaviors attached, unlike the library, which detaches them on reset.
                foreach (Behavior b in e.OldItems ?? Array.Empty<Behavior>()) b.Detach();
                foreach (Behavior b in e.NewItems ?? Array.Empty<Behavior>()) b.Attach(owner);
            };
        }

        /// <summary>
        /// Cloning throws in this stub, while the library's collection makes a new empty one here.
        /// </summary>
        protected override Freezable CreateInstanceCore() => throw new NotSupportedException();
    }

    public static class Interaction
    {
        static readonly DependencyProperty ShadowBehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

        /// <summary>The element's behavior collection, created on first use (XAML adds to it).</summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj.GetValue(ShadowBehaviorsProperty) is not BehaviorCollection behaviors)
                obj.SetValue(ShadowBehaviorsProperty, behaviors = new BehaviorCollection(obj));
            return behaviors;
        }
    }
}
