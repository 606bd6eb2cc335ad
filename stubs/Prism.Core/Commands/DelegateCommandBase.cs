// Stand-in for Prism.Commands.DelegateCommandBase (Prism.Core package), written from DalvoNo's callers.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>ICommand base of DelegateCommand and DelegateCommand&lt;T&gt;.</summary>
    public abstract class DelegateCommandBase : ICommand
    {
        readonly SynchronizationContext? _context = SynchronizationContext.Current;
        readonly List<PropertyObserver> _observers = new();

        public event EventHandler? CanExecuteChanged;

        void ICommand.Execute(object? parameter) => Execute(parameter);
        bool ICommand.CanExecute(object? parameter) => CanExecute(parameter);

        protected abstract void Execute(object? parameter);
        protected abstract bool CanExecute(object? parameter);

        /// <summary>Raises CanExecuteChanged, on the thread (context) where the command was created.</summary>
        public void RaiseCanExecuteChanged() => OnCanExecuteChanged();

        protected virtual void OnCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler is null) return;
            if (_context is not null && _context != SynchronizationContext.Current)
                _context.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }

        /// <summary>Raises CanExecuteChanged whenever the property named by <paramref name="propertyExpression"/>
        /// (or any link of a chain such as <c>() => A.B</c>) raises PropertyChanged.</summary>
        protected internal void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
        {
            // Observing the same property expression twice here adds a second observer, so
            // CanExecuteChanged is raised twice for each change, whereas Prism throws
            // ArgumentException saying the property is already being observed.
            var members = new Stack<MemberInfo>();
            Expression? e = propertyExpression.Body;
            while (e is MemberExpression m) { members.Push(m.Member); e = m.Expression; }
            if (e is not ConstantExpression root || members.Count == 0)
                throw new ArgumentException("Expected a property expression such as () => Property.", nameof(propertyExpression));
            // The links that hold a captured variable (closure fields) are read once; the rest are observed.
            object? owner = root.Value;
            while (members.Count > 1 && members.Peek() is FieldInfo f && f.DeclaringType!.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
            { owner = f.GetValue(owner); members.Pop(); }
            _observers.Add(new PropertyObserver(owner, members.ToList(), RaiseCanExecuteChanged));
        }

        /// <summary>Follows a chain of members from an owner, listening to each link that notifies.</summary>
        sealed class PropertyObserver
        {
            readonly List<MemberInfo> _chain;
            readonly Action _changed;
            readonly List<(INotifyPropertyChanged Source, PropertyChangedEventHandler Handler)> _hooks = new();

            public PropertyObserver(object? owner, List<MemberInfo> chain, Action changed)
            {
                _chain = chain; _changed = changed;
                Hook(owner, 0);
            }

            void Hook(object? owner, int index)
            {
                for (var i = _hooks.Count - 1; i >= index; i--)
                {
                    _hooks[i].Source.PropertyChanged -= _hooks[i].Handler;
                    _hooks.RemoveAt(i);
                }
                for (var i = index; i < _chain.Count && owner is not null; i++)
                {
                    if (owner is INotifyPropertyChanged npc)
                    {
                        var level = i; var name = _chain[i].Name; var source = owner;
                        PropertyChangedEventHandler h = (_, a) =>
                        {
                            if (!string.IsNullOrEmpty(a.PropertyName) && a.PropertyName != name) return;
                            if (level + 1 < _chain.Count) Hook(Read(source, _chain[level]), level + 1);
                            _changed();
                        };
                        npc.PropertyChanged += h;
                        _hooks.Add((npc, h));
                    }
                    owner = i + 1 < _chain.Count ? Read(owner, _chain[i]) : null;
                }
            }

            static object? Read(object owner, MemberInfo m)
                => m is PropertyInfo p ? p.GetValue(owner) : ((FieldInfo)m).GetValue(owner);
        }
    }
}
