/*
 * View model for the message box content. OnDialogOpened copies the dialog parameters into
 * bindable properties. MessageType selects the header brush, icon brush and glyph, recomputed from
 * ThemeManager on each read. CloseCommand raises RequestClose with OK or Cancel, which Prism turns
 * into the dialog result.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.Behaviors;
using System.Windows.Media;

namespace DalvoNo.Modules.Core.MessageBoxViews;

public class SimpleMessageBoxViewModel : BindableBase, IDialogAware
{
    private string _message;
    private string _buttonText = "OK";
    private bool _showCancel;
    private MessageType _messageType;
    
    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public string ButtonText
    {
        get => _buttonText;
        set => SetProperty(ref _buttonText, value);
    }

    public bool ShowCancel
    {
        get => _showCancel;
        set => SetProperty(ref _showCancel, value);
    }

    public MessageType MessageType
    {
        get => _messageType;
        set
        {
            // HeaderBrush and IconBrush are computed from _messageType, so their change
            // notifications are raised here, and only when the value actually changed.
            if (SetProperty(ref _messageType, value))
            {
                RaisePropertyChanged(nameof(HeaderBrush));
                RaisePropertyChanged(nameof(IconBrush));
            }
        }
    }
    
    public SolidColorBrush HeaderBrush
    {
        get
        {
            // Error uses the "Danger" keys; Confirmation takes "Info.Text", and Information or any
            // other value falls back to "Info.Solid".
            return _messageType switch
            {
                MessageType.Success => ThemeManager.Brush("Success.Solid", null),
                MessageType.Warning => ThemeManager.Brush("Warning.Solid", null),
                MessageType.Error => ThemeManager.Brush("Danger.Solid", null),
                MessageType.Confirmation => ThemeManager.Brush("Info.Text", null),
                _ => ThemeManager.Brush("Info.Solid", null),
            };
        }
    }

    public SolidColorBrush IconBrush
    {
        get
        {
            // With no Confirmation case here, confirmations get the default "Info.OnSolid" icon
            // brush.
            return _messageType switch
            {
                MessageType.Success => ThemeManager.Brush("Success.OnSolid", null),
                MessageType.Warning => ThemeManager.Brush("Warning.OnSolid", null),
                MessageType.Error => ThemeManager.Brush("Danger.OnSolid", null),
                _ => ThemeManager.Brush("Info.OnSolid", null),
            };
        }
    }

    
    /// <summary>
    /// Title is part of IDialogAware and raises no change notification; OnDialogOpened overwrites
    /// it when a title is passed.
    /// </summary>
    public string Title { get; set; } = "Information";

    public string TypeIcon
    {
        get => _messageType switch
        {
            MessageType.Success => "✔",
            MessageType.Warning => "⚠",
            MessageType.Error => "✖",
            MessageType.Confirmation => "?",
            _ => "ℹ"
        };
    }

    /// <summary>
    /// A new command is built on each read. Only the exact string "true" gives OK; "false", null or
    /// any other parameter gives Cancel. With no RequestClose subscriber, nothing is raised.
    /// </summary>
    public DelegateCommand<string> CloseCommand => new DelegateCommand<string>(p =>
    {
        var result = p == "true" ? ButtonResult.OK : ButtonResult.Cancel;
        RequestClose?.Invoke(new DialogResult(result));
    });

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Message and showCancel are read without a key check. The other keys are guarded, so the
        // "OK" label, "Information" title and initial message type remain when those keys are
        // absent.
        Message = parameters.GetValue<string>("message");
        ShowCancel = parameters.GetValue<bool>("showCancel");
        
        if (parameters.ContainsKey("title")) {
            Title = parameters.GetValue<string>("title");
        }
        
        if (parameters.ContainsKey("buttonText")) {
            ButtonText = parameters.GetValue<string>("buttonText");
        }
        
        if (parameters.ContainsKey("messageType")) {
            MessageType = parameters.GetValue<MessageType>("messageType");
        }
    }

    public event Action<IDialogResult> RequestClose;

    /// <summary>
    /// Closing is never vetoed, and nothing is cleaned up on close.
    /// </summary>
    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }
}
