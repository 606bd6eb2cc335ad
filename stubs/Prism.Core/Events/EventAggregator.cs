// Stand-in for Prism.Events (Prism.Core package): IEventAggregator, EventAggregator, PubSubEvent(<T>),
// ThreadOption, IEventSubscription, SubscriptionToken. Written from DalvoNo's callers.
using System.Reflection;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>Holds one instance of each event type. UIThread subscribers are called on the
    /// SynchronizationContext current when the aggregator was created.</summary>
    public class EventAggregator : IEventAggregator
    {
        readonly Dictionary<Type, EventBase> _events = new();
        readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var e))
                    _events[typeof(TEventType)] = e = new TEventType { SynchronizationContext = _uiContext };
                return (TEventType)e;
            }
        }
    }

    public enum ThreadOption { PublisherThread, UIThread, BackgroundThread }

    public sealed class SubscriptionToken : IEquatable<SubscriptionToken>
    {
        readonly Guid _id = Guid.NewGuid();
        public bool Equals(SubscriptionToken? other) => other is not null && other._id == _id;
        public override bool Equals(object? obj) => Equals(obj as SubscriptionToken);
        public override int GetHashCode() => _id.GetHashCode();
    }

    public interface IEventSubscription
    {
        SubscriptionToken SubscriptionToken { get; set; }

        /// <summary>The call to make on publish, or null once the subscriber is gone.</summary>
        Action<object?[]>? GetExecutionStrategy();
    }

    /// <summary>A subscriber: its delegate (held weakly unless kept alive) and its thread option.</summary>
    sealed class EventSubscription : IEventSubscription
    {
        readonly Delegate? _strong;
        readonly WeakReference? _target;
        readonly MethodInfo _method;
        readonly Type _delegateType;
        readonly ThreadOption _option;
        readonly SynchronizationContext? _context;

        public EventSubscription(Delegate action, ThreadOption option, bool keepSubscriberReferenceAlive, SynchronizationContext? context)
        {
            // A null action fails here with NullReferenceException, whereas Prism throws
            // ArgumentNullException.
            _method = action.Method;
            _delegateType = action.GetType();
            if (keepSubscriberReferenceAlive || action.Target is null) _strong = action;
            else _target = new WeakReference(action.Target);
            _option = option;
            _context = context;
        }

        public SubscriptionToken SubscriptionToken { get; set; } = new();

        Delegate? Action
        {
            get
            {
                if (_strong is not null) return _strong;
                var target = _target!.Target;
                return target is null ? null : Delegate.CreateDelegate(_delegateType, target, _method);
            }
        }

        public Action<object?[]>? GetExecutionStrategy()
        {
            var action = Action;
            if (action is null) return null;
            return args =>
            {
                void Call()
                {
                    try { action.DynamicInvoke(args.Length == 0 ? null : args); }
                    catch (TargetInvocationException e) when (e.InnerException is not null)
                    { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); }
                }
                switch (_option)
                {
                    // With no captured context, a UIThread subscriber is called inline on the
                    // publisher thread, whereas Prism throws InvalidOperationException when it is
                    // subscribed. On the captured context itself the call also runs inline,
                    // whereas Prism always posts it.
                    case ThreadOption.UIThread when _context is not null && _context != SynchronizationContext.Current:
                        _context.Post(_ => Call(), null); break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(Call); break;
                    default:
                        Call(); break;
                }
            };
        }
    }

    public abstract class EventBase
    {
        readonly List<IEventSubscription> _subscriptions = new();

        /// <summary>The context UIThread subscribers are called on (set by the aggregator).</summary>
        public SynchronizationContext? SynchronizationContext { get; set; }

        protected SubscriptionToken InternalSubscribe(IEventSubscription subscription)
        {
            lock (_subscriptions) _subscriptions.Add(subscription);
            return subscription.SubscriptionToken;
        }

        protected void InternalPublish(params object?[] arguments)
        {
            List<Action<object?[]>> calls = new();
            lock (_subscriptions)
            {
                for (var i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    var call = _subscriptions[i].GetExecutionStrategy();
                    if (call is null) _subscriptions.RemoveAt(i); else calls.Insert(0, call);
                }
            }
            foreach (var call in calls) call(arguments);
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions) _subscriptions.RemoveAll(s => s.SubscriptionToken.Equals(token));
        }

        private protected SubscriptionToken Add(Delegate action, ThreadOption option, bool keepAlive)
            => InternalSubscribe(new EventSubscription(action, option, keepAlive, SynchronizationContext));
    }

    /// <summary>An event without payload.</summary>
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action) => Subscribe(action, ThreadOption.PublisherThread, false);

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive = false)
            => Add(action, threadOption, keepSubscriberReferenceAlive);

        public virtual void Publish() => InternalPublish();
    }

    /// <summary>An event with a payload of type <typeparamref name="TPayload"/>.</summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread, false);

        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
            => Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive = false)
            => Add(action, threadOption, keepSubscriberReferenceAlive);

        public virtual void Publish(TPayload payload) => InternalPublish(payload);
    }
}
