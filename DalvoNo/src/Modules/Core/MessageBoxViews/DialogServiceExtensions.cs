/*
 * Wraps Prism's dialog service with one-call helpers for information, success, warning, error and
 * confirmation messages. Each helper passes its own default title, button label, cancel flag and
 * MessageType to the private Show. Show packs these into DialogParameters whose keys must match
 * the ones SimpleMessageBoxViewModel.OnDialogOpened reads. The caller's callback receives the
 * IDialogResult once the dialog closes.
 */
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Core.MessageBoxViews;

public static class DialogServiceExtensions
{
    public static void ShowMessage(this IDialogService dialogService, string message, string title = "Information", Action<IDialogResult> callback = null)
    {
        Show(dialogService, message, title, "OK", false, MessageType.Information, callback);
    }

    public static void ShowSuccess(this IDialogService dialogService, string message, string title = "Succès", Action<IDialogResult> callback = null)
    {
        Show(dialogService, message, title, "OK", false, MessageType.Success, callback);
    }

    public static void ShowWarning(this IDialogService dialogService, string message, string title = "Avertissement", Action<IDialogResult> callback = null)
    {
        Show(dialogService, message, title, "OK", false, MessageType.Warning, callback);
    }

    public static void ShowError(this IDialogService dialogService, string message, string title = "Erreur", Action<IDialogResult> callback = null)
    {
        Show(dialogService, message, title, "OK", false, MessageType.Error, callback);
    }

    public static void ShowConfirmation(this IDialogService dialogService, string message, string title = "Confirmation", Action<IDialogResult> callback = null)
    {
        // Only the confirmation helper shows a cancel option and labels the main button "Oui", so
        // its callback can tell OK from Cancel.
        Show(dialogService, message, title, "Oui", true, MessageType.Confirmation, callback);
    }

    private static void Show(IDialogService dialogService, string message, string title, string buttonText, bool showCancel, MessageType type, Action<IDialogResult> callback)
    {
        var parameters = new DialogParameters
        {
            { "message", message },
            { "title", title },
            { "showCancel", showCancel },
            { "buttonText", buttonText },
            { "messageType", type }
        };

        // The content "SimpleMessageBoxView" is shown inside the dialog window registered under
        // the name "MessageBoxView"; both names must match what is registered with Prism.
        dialogService.ShowDialog("SimpleMessageBoxView", parameters, callback, "MessageBoxView");
    }
}
