/*
 * View model for a Prism dialog that collects a manual balance adjustment: an amount, a cash
 * operation type (Sortie by default) and an optional note. OnDialogOpened picks up the client
 * passed in by the caller. Valider closes the dialog with OK and returns the entered values as
 * dialog parameters. CloseCommand closes it with Cancel and returns nothing.
 */
using System;
using System.Threading.Tasks;
using DalvoNo.Core.Base;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Models;

namespace DalvoNo.Modules.Clients.AjusterSolde
{
    public class AjusterSoldeViewModel : BindableBase, IDialogAware
    {
        private string _title = "Ajuster le solde";
        private ClientSet client;
        private decimal montant;
        private TypeOperationCaisse type = TypeOperationCaisse.Sortie;
        private string observation;

        public AjusterSoldeViewModel()
        {
            // ObservesProperty re-evaluates CanValider whenever Montant changes, so the button
            // turns on or off as the amount is typed.
            ValiderCommand = (AppCommand)new AppCommand(async () => await ValiderActionAsync(), CanValider) { Caption = "Valider", ToolTip = "Confirme l'ajustement manuel du solde du client" }
                .ObservesProperty(() => Montant);
        }

        public ClientSet Client
        {
            get => client;
            set => SetProperty(ref client, value);
        }

        public AppCommand ValiderCommand { get; }

        private bool CanValider()
        {
            // Zero or negative amounts keep Valider disabled; for example, 0 or -5 block it and
            // 0.01 enables it.
            return Montant > 0;
        }

        private async Task ValiderActionAsync()
        {
            // The caller reads these three keys from the OK result. A null note is sent as an
            // empty string, so readers of "Observation" never get null.
            var result = new DialogParameters
            {
                { "Montant", Montant },
                { "Type", Type },
                { "Observation", Observation ?? string.Empty }
            };

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, result));
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public decimal Montant
        {
            get => montant;
            set => SetProperty(ref montant, value);
        }

        public TypeOperationCaisse Type
        {
            get => type;
            set => SetProperty(ref type, value);
        }

        public string Observation
        {
            get => observation;
            set => SetProperty(ref observation, value);
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // If the "Client" key is absent, Client keeps its previous value, which is null on a
            // fresh instance.
            if (parameters.ContainsKey("Client"))
            {
                Client = parameters.GetValue<ClientSet>("Client");
            }
        }

        private AppCommand<string> closeCommand;
        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        public AppCommand<string> CloseCommand => closeCommand ??= new AppCommand<string>(Close) { ToolTip = "Ferme la fenêtre sans enregistrer l'ajustement" };

        private void Close(string parameter)
        {
            // Cancel carries no parameters, so the caller gets no amount back.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
    }
}
