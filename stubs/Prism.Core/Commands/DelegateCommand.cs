// Stand-in for Prism.Commands.DelegateCommand and DelegateCommand<T> (Prism.Core package), written from DalvoNo's callers.
using System.Linq.Expressions;

namespace Prism.Commands
{
    /// <summary>Command over an Action and an optional Func&lt;bool&gt;. Every execution goes through the
    /// overridable Execute(object).</summary>
    public class DelegateCommand : DelegateCommandBase
    {
        readonly Action _executeMethod;
        readonly Func<bool> _canExecuteMethod;

        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute() => Execute(null);

        public bool CanExecute() => CanExecute(null);

        protected override void Execute(object? parameter) => _executeMethod();

        protected override bool CanExecute(object? parameter) => _canExecuteMethod();

        public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
        {
            ObservesPropertyInternal(propertyExpression);
            return this;
        }
    }

    /// <summary>Command over an Action&lt;T&gt; and an optional Func&lt;T, bool&gt;.</summary>
    public class DelegateCommand<T> : DelegateCommandBase
    {
        readonly Action<T> _executeMethod;
        readonly Func<T, bool> _canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, _ => true) { }

        /// <summary>
        /// Prism's DelegateCommand&lt;T&gt; constructor throws InvalidCastException when T is a
        /// value type other than Nullable&lt;T&gt;, but this stub accepts any T, so a null
        /// parameter reaches the delegates as default(T) through Convert.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter) => Execute((object?)parameter);

        public bool CanExecute(T parameter) => CanExecute((object?)parameter);

        protected override void Execute(object? parameter) => _executeMethod(Convert(parameter));

        protected override bool CanExecute(object? parameter) => _canExecuteMethod(Convert(parameter));

        static T Convert(object? parameter) => parameter is null ? default! : (T)parameter;

        public DelegateCommand<T> ObservesProperty<TP>(Expression<Func<TP>> propertyExpression)
        {
            ObservesPropertyInternal(propertyExpression);
            return this;
        }
    }
}
