// Stand-in for Prism.Services.Dialogs (Prism.Core package, Prism 8 shapes): the dialog abstractions that carry
// no WPF type. The WPF DialogService and IDialogWindow are in Prism.Wpf.
using Prism.Common;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult { None = 0, OK = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }

    public interface IDialogParameters
    {
        void Add(string key, object value);
        bool ContainsKey(string key);
        int Count { get; }
        IEnumerable<string> Keys { get; }
        T GetValue<T>(string key);
        IEnumerable<T> GetValues<T>(string key);
        bool TryGetValue<T>(string key, out T value);
    }

    public class DialogParameters : ParametersBase, IDialogParameters { }

    public interface IDialogResult
    {
        IDialogParameters Parameters { get; }
        ButtonResult Result { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult() { }
        public DialogResult(ButtonResult result) => Result = result;
        public DialogResult(ButtonResult result, IDialogParameters parameters) : this(result) => Parameters = parameters;

        public IDialogParameters Parameters { get; private set; } = new DialogParameters();
        public ButtonResult Result { get; private set; }
    }

    /// <summary>A dialog's view model: opened with parameters, closes itself by raising RequestClose.</summary>
    public interface IDialogAware
    {
        bool CanCloseDialog();
        void OnDialogClosed();
        void OnDialogOpened(IDialogParameters parameters);
        string Title { get; }
        event Action<IDialogResult> RequestClose;
    }

    public interface IDialogService
    {
        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback);
        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName);
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName);
    }
}
