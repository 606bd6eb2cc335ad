/*
 * Dialog for paying into or refunding a client's credit account. The view focuses the amount field
 * once loaded. The view model validates the amount against the mode and the client's balance. It
 * returns Montant, MontantTPE and a "Remboursement" flag as dialog parameters. OnDialogOpened
 * preselects refund mode for clients whose balance is in their favour.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prism.Commands;
using Prism.Common;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;


namespace DalvoNo.Modules.Clients.ClientsCredit;

/// <summary>
/// Logique d'interaction pour VerserSurCreditView.xaml
/// </summary>
public partial class VerserSurCreditView : UserControl
{
    public VerserSurCreditView()
    {
        InitializeComponent();
        // Focus is deferred to Loaded because the named child is not yet in the visual tree while
        // the constructor runs.
        Loaded += VerserSurCreditView_Loaded;
    }

    private void VerserSurCreditView_Loaded(object sender, RoutedEventArgs e)
    {
        if (VisualTreeHelpers.FindVisualChildByName(this, "montantDoubleTextBox") is DalvoNo.Core.UI.Input.SpMaskedTextBox doubleText)
            doubleText.Focus();
    }
}

public class VerserSurCreditViewModel : BindableBase, IDialogAware
{
    private AppCommand<string>? closeCommand;
    private decimal montantTPE;
    private bool modeRemboursement;

    public ClientCreditJournalEntity? Client { get; set; }
    private decimal montant;

    public AppCommand VerserCommand { get; }

    private string _title = "Verser sur Crédit";

    public VerserSurCreditViewModel()
    {
        // ObservesProperty re-evaluates CanVerser whenever the amount, the TPE share or the mode
        // changes, so the button state follows the inputs.
        VerserCommand = (AppCommand)new AppCommand(async () => await VerserActionAsync(), CanVerser)
        {
            Caption = "Verser",
            ToolTip = "Confirme le versement du montant saisi sur le crédit du client"
        }.ObservesProperty(() => Montant).ObservesProperty(() => MontantTPE).ObservesProperty(() => ModeRemboursement);
    }

    private bool CanVerser()
    {
        // A zero or negative amount is never accepted, in either mode.
        if (Montant <= 0)
        {
            return false;
        }

        // Versement : la part carte ne peut pas dépasser le montant versé. Remboursement :
        // on ne rembourse pas plus que ce que le client a versé d'avance.
        return ModeRemboursement ? Montant <= -(Client?.SoldeClient ?? 0m) : MontantTPE >= 0m && MontantTPE <= Montant;
    }

    private async Task VerserActionAsync()
    {
        // The key names must match what the caller reads, including the literal "Remboursement".
        // TPE is forced to 0 for refunds.
        var param = new DialogParameters { { nameof(Montant), Montant }, { nameof(MontantTPE), ModeRemboursement ? 0m : MontantTPE }, { "Remboursement", ModeRemboursement } };
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public decimal Montant
    {
        get => montant;
        // MontantEspeces is computed, so both setters announce it. Otherwise the displayed cash
        // part would go stale.
        set { if (SetProperty(ref montant, value)) RaisePropertyChanged(nameof(MontantEspeces)); }
    }

    public decimal MontantTPE
    {
        get => montantTPE;
        set { if (SetProperty(ref montantTPE, value)) RaisePropertyChanged(nameof(MontantEspeces)); }
    }

    /// <summary>Part payée en espèces : le total moins la part carte.</summary>
    public decimal MontantEspeces => Montant - MontantTPE;

    /// <summary>Vrai quand le client a déjà versé sur son compte (son solde est créditeur).</summary>
    public bool EstClientCrediteur => Client?.SoldeClient < 0m;

    /// <summary>Vrai quand l'opération rend de l'argent au client (son remboursement).</summary>
    public bool ModeRemboursement
    {
        get => modeRemboursement;
        set
        {
            if (SetProperty(ref modeRemboursement, value))
            {
                RaisePropertyChanged(nameof(ModeEncaissement));
                if (value)
                {
                    // Le remboursement est toujours versé en espèces.
                    MontantTPE = 0m;
                }
            }
        }
    }

    /// <summary>Inverse de <see cref="ModeRemboursement"/>.</summary>
    public bool ModeEncaissement
    {
        // Reads the backing field directly. Its setter goes through ModeRemboursement, so the TPE
        // reset and notifications still happen.
        get => !modeRemboursement;
        set => ModeRemboursement = !value;
    }

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog() => true;

    public void OnDialogClosed() { }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        if (parameters.ContainsKey(nameof(Client)))
        {
            // Client is set before the mode switch, because CanVerser's refund limit reads
            // Client.SoldeClient.
            Client = parameters.GetValue<ClientCreditJournalEntity>(nameof(Client));

            RaisePropertyChanged(nameof(Client));
            RaisePropertyChanged(nameof(EstClientCrediteur));
            if (EstClientCrediteur)
            {
                ModeRemboursement = true;
                // Prefills the full advance amount: SoldeClient -800 gives Montant 800, which is
                // exactly the refund limit CanVerser allows.
                Montant = -Client!.SoldeClient;
            }
        }
    }

    /// <summary>
    /// Created lazily on first access and then reused.
    /// </summary>
    public AppCommand<string> CloseCommand => closeCommand ??= new AppCommand<string>(Close) { ToolTip = "Ferme la fenêtre sans effectuer le versement"};

    private void Close(string parameter)
    {
        // A Cancel result makes the caller's callback do nothing.
        RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
    }
}
