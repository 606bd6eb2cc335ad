/*
 * Prism dialog window that hosts the message box content. It attaches UI scaling and binds its
 * templated header border to the view model's HeaderBrush when one exists. Its close command lets
 * an IClosableDialogAware view model close itself; otherwise it records Cancel and closes. The
 * explicit IDialogWindow members forward to the matching Window members.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Core.MessageBoxViews;

public partial class MessageBoxView : Window, IDialogWindow
{
    public MessageBoxView()
    {
        InitializeComponent();
        UiScale.AttachConsumer(this);
        // The template and the DataContext can arrive in either order, so the binding is attempted
        // after both events.
        DataContextChanged += (_, _) => BindHeaderBrush();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        BindHeaderBrush();
    }

    private void BindHeaderBrush()
    {
        // Returns quietly until the template exists and contains HeaderBorder; the other trigger
        // retries later.
        if (Template?.FindName("HeaderBorder", this) is not System.Windows.Controls.Border headerBorder)
        {
            return;
        }

        // Binds only when the view model exposes a HeaderBrush property, so other view models keep
        // the template's background and no binding points at a missing path.
        if (DataContext?.GetType().GetProperty("HeaderBrush") != null)
        {
            headerBorder.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("HeaderBrush"));
        }
    }

    /// <summary>
    /// Prism reads this result after the window closes and hands it to the caller's callback.
    /// </summary>
    public IDialogResult Result { get; set; }
    
    private void CloseWindow_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Si le VM de ce dialogue sait se fermer lui-même (IClosableDialogAware),
        // on lui délègue la fermeture. Sinon, fermeture classique.
        if (DataContext is IClosableDialogAware closable && closable.CloseCommand.CanExecute(null))
        {
            closable.CloseCommand.Execute(null);
            return;
        }

        // Without a self-closing view model, dismissing through this command reports Cancel to the
        // caller.
        Result = new DialogResult(ButtonResult.Cancel);
        Close();
    }

    /// <summary>
    /// These explicit members only forward to the base Window so Prism can drive the window through
    /// IDialogWindow.
    /// </summary>
    object IDialogWindow.Content
    {
        get => base.Content;
        set => base.Content = value;
    }

    void IDialogWindow.Close()
    {
        base.Close();
    }

    Window IDialogWindow.Owner
    {
        get => base.Owner;
        set => base.Owner = value;
    }

    void IDialogWindow.Show()
    {
        base.Show();
    }

    bool? IDialogWindow.ShowDialog()
    {
        return base.ShowDialog();
    }

    object IDialogWindow.DataContext
    {
        get => DataContext;
        set => DataContext = value;
    }

    event RoutedEventHandler IDialogWindow.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }

    event EventHandler IDialogWindow.Closed
    {
        add => Closed += value;
        remove => Closed -= value;
    }

    event System.ComponentModel.CancelEventHandler IDialogWindow.Closing
    {
        add => Closing += value;
        remove => Closing -= value;
    }

    Style IDialogWindow.Style
    {
        get => Style;
        set => Style = value;
    }
}
