/*
 * Dialog view-model that asks the operator to confirm a database restore. OnDialogOpened fills the
 * read-only display fields from the dialog parameters. ConfirmCommand stays disabled until
 * TypedConfirmation matches Database. Confirm closes the dialog with OK, while cancel and the
 * window's close button close it with Cancel.
 */
using System;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Configurations.Parametres;

public class RestoreConfirmationViewModel : BindableBase, IClosableDialogAware
{
    private string _database;
    private string _fileName;
    private string _createdDisplay;
    private string _sizeDisplay;
    private string _typedConfirmation;

    public string Title => "Confirmer la restauration";

    public event Action<IDialogResult> RequestClose;

    public DelegateCommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CloseCommand { get; }

    public string Database
    {
        get => _database;
        private set => SetProperty(ref _database, value);
    }

    public string FileName
    {
        get => _fileName;
        private set => SetProperty(ref _fileName, value);
    }

    public string CreatedDisplay
    {
        get => _createdDisplay;
        private set => SetProperty(ref _createdDisplay, value);
    }

    public string SizeDisplay
    {
        get => _sizeDisplay;
        private set => SetProperty(ref _sizeDisplay, value);
    }

    public string TypedConfirmation
    {
        get => _typedConfirmation;
        set
        {
            if (SetProperty(ref _typedConfirmation, value))
            {
                // The confirm button's enabled state depends on this text, so it is re-evaluated
                // on every change.
                ConfirmCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public RestoreConfirmationViewModel()
    {
        // The match is exact and case-sensitive, and only the typed text is trimmed. For Database
        // "Pharma", " Pharma " enables confirm but "pharma" does not.
        ConfirmCommand = new DelegateCommand(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }, () =>
        {
            // L'opérateur doit retaper exactement le nom de la base pour confirmer.
            return string.Equals(TypedConfirmation?.Trim(), Database, StringComparison.Ordinal);
        });

        CancelCommand = new DelegateCommand(() =>
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        });

        // Closing the window is treated the same as Cancel.
        CloseCommand = CancelCommand;
    }

    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Database = parameters.GetValue<string>("Database");
        FileName = parameters.GetValue<string>("FileName");
        DateTime createdUtc = parameters.GetValue<DateTime>("CreatedUtc");
        CreatedDisplay = createdUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        // Integer division by 1024 truncates: 1536000 bytes gives 1500, formatted with the current
        // culture's group separator.
        SizeDisplay = $"{parameters.GetValue<long>("SizeBytes") / 1024L:N0} Ko";

        // Database was just set without any change to TypedConfirmation, so the command's state
        // has to be recomputed here.
        ConfirmCommand.RaiseCanExecuteChanged();
    }
}
