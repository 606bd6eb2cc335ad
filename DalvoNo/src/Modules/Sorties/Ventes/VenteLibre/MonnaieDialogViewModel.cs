/*
 * Runs a change-giving dialog. PromptAsync opens it with a sale total and turns its closing into a
 * Task that yields true only on OK. The view model copies the total in OnDialogOpened and prefills
 * the received amount with it. It derives the change and any shortfall from the two amounts, and
 * enables OK only while the received amount covers the total.
 */
using System;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;

namespace DalvoNo.Modules.Sorties.Ventes.VenteLibre;

public static class MonnaieDialog
{
    /// <summary>
    /// The task is completed from the dialog's close callback, so awaiting it waits for the close;
    /// Cancel or any other non-OK result gives false.
    /// </summary>
    public static Task<bool> PromptAsync(IDialogService dialogService, decimal total)
    {
        var tcs = new TaskCompletionSource<bool>();

        dialogService.ShowDialog(
            "MonnaieDialogView",
            new DialogParameters { { "total", total } },
            result => tcs.SetResult(result.Result == ButtonResult.OK),
            "MessageBoxView");

        return tcs.Task;
    }
}

public class MonnaieDialogViewModel : BindableBase, IDialogAware
{
    private decimal _total;
    private decimal _montantRecu;

    public AppCommand ValiderCommand { get; }
    public AppCommand<string> CloseCommand { get; }

    private string _title = "Rendu de monnaie";
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public decimal Total
    {
        get => _total;
        private set => SetProperty(ref _total, value);
    }

    public decimal MontantRecu
    {
        get => _montantRecu;
        set
        {
            if (SetProperty(ref _montantRecu, value))
            {
                RaisePropertyChanged(nameof(MonnaieARendre));
                RaisePropertyChanged(nameof(MontantInsuffisant));
            }
        }
    }
    /// <summary>
    /// Example: with a total of 1250, receiving 2000 gives 750 to hand back, while receiving 1000
    /// gives -250 and flags the amount as short.
    /// </summary>
    public decimal MonnaieARendre => MontantRecu - Total;
    public bool MontantInsuffisant => MontantRecu < Total;

    public MonnaieDialogViewModel()
    {
        ValiderCommand = (AppCommand)new AppCommand(Valider, CanValider)
            .ObservesProperty(() => MontantRecu);

        CloseCommand = new AppCommand<string>(_ =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    private bool CanValider() => MontantRecu >= Total;

    private void Valider()
    {
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
    }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Prefilling with the total starts the change at 0 with OK enabled. The explicit
        // notifications are needed because SetProperty raises nothing when MontantRecu already
        // equals the total, and the command observes only MontantRecu, not Total.
        Total = parameters.GetValue<decimal>("total");
        MontantRecu = Total;
        RaisePropertyChanged(nameof(MonnaieARendre));
        RaisePropertyChanged(nameof(MontantInsuffisant));
        ValiderCommand.RaiseCanExecuteChanged();
    }
}
