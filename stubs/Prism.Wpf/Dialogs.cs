// Stand-in for Prism.Services.Dialogs' WPF part (Prism.Wpf package): IDialogWindow, DialogWindow,
// DialogService and RegisterDialogWindow. Written from DalvoNo's callers.
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    /// <summary>The window that hosts a dialog view.</summary>
    public interface IDialogWindow
    {
        object Content { get; set; }
        void Close();
        Window Owner { get; set; }
        void Show();
        bool? ShowDialog();
        object DataContext { get; set; }
        event RoutedEventHandler Loaded;
        event EventHandler Closed;
        event CancelEventHandler Closing;
        IDialogResult Result { get; set; }
        Style Style { get; set; }
    }

    /// <summary>The window used when no window name is given and none is registered without a name.</summary>
    public class DialogWindow : Window, IDialogWindow
    {
        public DialogWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        public IDialogResult Result { get; set; }
    }

    /// <summary>Shows the dialog view registered under a name in a dialog window, with its IDialogAware view model.</summary>
    public class DialogService : IDialogService
    {
        readonly IContainerExtension _container;

        public DialogService(IContainerExtension container) => _container = container;

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
            => ShowDialogInternal(name, parameters, callback, false, null);

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName)
            => ShowDialogInternal(name, parameters, callback, false, windowName);

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
            => ShowDialogInternal(name, parameters, callback, true, null);

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName)
            => ShowDialogInternal(name, parameters, callback, true, windowName);

        void ShowDialogInternal(string name, IDialogParameters? parameters, Action<IDialogResult>? callback, bool modal, string? windowName)
        {
            var window = CreateWindow(windowName);
            var view = _container.Resolve(typeof(object), name);
            if (view is FrameworkElement { DataContext: null })
                ViewModelLocationProvider.AutoWireViewModelChanged(view, ViewModelLocator.SetDataContext);
            // A view model that is not IDialogAware gives InvalidOperationException here, whereas
            // Prism's DialogService throws NullReferenceException for the same case.
            var viewModel = (view as FrameworkElement)?.DataContext as IDialogAware
                ?? throw new InvalidOperationException($"The view model of dialog '{name}' must implement IDialogAware.");

            window.Content = view;
            window.DataContext = viewModel;
            if (window is Window w)
                BindingOperations.SetBinding(w, Window.TitleProperty, new Binding(nameof(IDialogAware.Title)) { Source = viewModel });
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Application.Current?.MainWindow;
            if (owner is not null && !ReferenceEquals(owner, window) && owner.IsLoaded) window.Owner = owner;

            Action<IDialogResult> requestClose = result => { window.Result = result; window.Close(); };
            CancelEventHandler closing = (_, e) => e.Cancel = !viewModel.CanCloseDialog();
            EventHandler? closed = null;
            closed = (_, _) =>
            {
                viewModel.RequestClose -= requestClose;
                window.Closing -= closing;
                window.Closed -= closed;
                viewModel.OnDialogClosed();
                var result = window.Result ?? new DialogResult();
                window.Result = null!;
                window.DataContext = null!;
                window.Content = null!;
                callback?.Invoke(result);
            };
            viewModel.RequestClose += requestClose;
            window.Closing += closing;
            window.Closed += closed;

            viewModel.OnDialogOpened(parameters ?? new DialogParameters());
            if (modal) window.ShowDialog(); else window.Show();
        }

        IDialogWindow CreateWindow(string? windowName)
        {
            if (!string.IsNullOrEmpty(windowName)) return (IDialogWindow)_container.Resolve(typeof(IDialogWindow), windowName);
            return _container.IsRegistered(typeof(IDialogWindow)) ? (IDialogWindow)_container.Resolve(typeof(IDialogWindow)) : new DialogWindow();
        }
    }
}

namespace Prism.Ioc
{
    using Prism.Services.Dialogs;

    public static class DialogWindowRegistryExtensions
    {
        /// <summary>Registers the window that hosts dialogs shown with <paramref name="name"/> as window name
        /// (without a name: the window for dialogs shown without one).</summary>
        public static IContainerRegistry RegisterDialogWindow<TWindow>(this IContainerRegistry r, string? name = null) where TWindow : IDialogWindow
            => name is null ? r.Register(typeof(IDialogWindow), typeof(TWindow)) : r.Register(typeof(IDialogWindow), typeof(TWindow), name);
    }
}
