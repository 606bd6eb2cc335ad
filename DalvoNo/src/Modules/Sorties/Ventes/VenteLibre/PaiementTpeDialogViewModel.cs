/*
 * Asks how much of a sale goes through the TPE and confirms the split. PromptAsync passes the
 * total, plus a modeSolde flag when it is set, and resolves to the entered amount on OK or to null
 * otherwise. ConfirmerEncaissementAsync then asks a yes/no question showing the TPE part and any
 * cash remainder. The view model reads both parameters on opening and checks the amount against
 * the total's sign and the mode.
 */
using DalvoNo.Modules.Core.MessageBoxViews;
using System;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;

namespace DalvoNo.Modules.Sorties.Ventes.VenteLibre;

public static class PaiementTpeDialog
{
    public static Task<decimal?> PromptAsync(IDialogService dialogService, decimal total, bool modeSolde = false)
    {
        var tcs = new TaskCompletionSource<decimal?>();
        var parameters = new DialogParameters { { "total", total } };
        // The key is added only when the flag is true; OnDialogOpened treats a missing key as
        // false.
        if (modeSolde)
            parameters.Add("modeSolde", true);

        dialogService.ShowDialog(
            "PaiementTpeDialogView",
            parameters,
            result => tcs.SetResult(result.Result == ButtonResult.OK
                ? result.Parameters.GetValue<decimal>("montantTPE")
                : null),
            "MessageBoxView");

        return tcs.Task;
    }

    public static Task<bool> ConfirmerEncaissementAsync(IDialogService dialogService, decimal total, decimal montantTpe)
    {
        // Example: a total of 5000 with 3000 by TPE leaves 2000 in cash and uses the two-part
        // message; 5000 by TPE leaves 0 and only the TPE sentence.
        var montantEspeces = total - montantTpe;
        var message = montantEspeces > 0
            ? $"Confirmez-vous l'encaissement de {montantTpe:N2} DA par TPE" +
              $" et de {montantEspeces:N2} DA en espèces ?"
            : $"Confirmez-vous l'encaissement de {montantTpe:N2} DA par TPE ?";

        var tcs = new TaskCompletionSource<bool>();
        dialogService.ShowConfirmation(message, "Encaissement par TPE",
            r => tcs.SetResult(r.Result == ButtonResult.OK));
        return tcs.Task;
    }
}

public class PaiementTpeDialogViewModel : BindableBase, IDialogAware
{
    private bool _modeSolde;
    private decimal _total;
    private decimal _montantTPE;

    public AppCommand ValiderCommand { get; }
    public AppCommand<string> CloseCommand { get; }

    private string _title = "Paiement TPE";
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

    public decimal MontantTPE
    {
        get => _montantTPE;
        set
        {
            if (SetProperty(ref _montantTPE, value))
                RaisePropertyChanged(nameof(MontantEspeces));
        }
    }

    /// <summary>
    /// Example: a total of 5000 minus 3000 by TPE gives 2000; only MontantTPE's setter re-notifies
    /// this value.
    /// </summary>
    public decimal MontantEspeces => Total - MontantTPE;

    /// <summary>
    /// Total négatif : remboursement par virement TPE (le client reprend des espèces).
    /// Le montant TPE saisi doit valoir 0 — logique spéculaire du solde espèces.
    /// </summary>
    public bool EstRemboursement => Total < 0;

    /// <summary>Montant du virement à saisir sur le TPE, affiché en positif.</summary>
    public decimal MontantARendre => Math.Abs(Total);

    public PaiementTpeDialogViewModel()
    {
        ValiderCommand = (AppCommand)new AppCommand(Valider, CanValider)
            .ObservesProperty(() => MontantTPE);

        CloseCommand = new AppCommand<string>(_ =>
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    /// <summary>
    /// Refunds accept only 0. Otherwise the amount may not exceed the total and must be positive,
    /// or may also be 0 in solde mode. With a total of 2000, 2500 is refused, 2000 passes, and 0
    /// passes only in solde mode.
    /// </summary>
    private bool CanValider()
    {
        if (EstRemboursement)
            return MontantTPE == 0;
        return MontantTPE <= Total && (_modeSolde ? MontantTPE >= 0 : MontantTPE > 0);
    }

    private void Valider()
    {
        var parameters = new DialogParameters
        {
            { "montantTPE", MontantTPE }
        };

        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
    }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Total = parameters.GetValue<decimal>("total");
        _modeSolde = parameters.ContainsKey("modeSolde") && parameters.GetValue<bool>("modeSolde");
        // Solde mode and refunds start at 0, which is the only valid refund value; a normal sale
        // starts with the full total on the TPE.
        MontantTPE = _modeSolde || EstRemboursement ? 0 : Total;
        // Nothing observes Total or _modeSolde, so the derived values and CanValider must be
        // refreshed by hand here.
        RaisePropertyChanged(nameof(MontantEspeces));
        RaisePropertyChanged(nameof(EstRemboursement));
        RaisePropertyChanged(nameof(MontantARendre));
        ValiderCommand.RaiseCanExecuteChanged();
    }
}
