/*
 * Backs a confirmation dialog: each command raises RequestClose with a result, OK from
 * ConfirmCommand and Cancel from CloseCommand, and the code that opened the dialog reads which
 * button was chosen from that result.
 */
using System;
using System.Windows.Input;
using Prism.Commands;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Employes;

public class ConfirmationExitViewModel : IClosableDialogAware
{
    public string Title => "Confirmation...";
    public event Action<IDialogResult>? RequestClose;
    public DelegateCommand<object> ConfirmCommand { get; }
    public ICommand CloseCommand { get; }

    public ConfirmationExitViewModel()
    {
        ConfirmCommand = new DelegateCommand<object>(async p =>
        {
            RequestClose!.Invoke(new DialogResult(ButtonResult.OK));
        });

        CloseCommand = new DelegateCommand(() => RequestClose!.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    /// <summary>
    /// Returning true means a request to close this dialog is never refused.
    /// </summary>
    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {

    }

    public void OnDialogOpened(IDialogParameters parameters)
    {

    }
}
