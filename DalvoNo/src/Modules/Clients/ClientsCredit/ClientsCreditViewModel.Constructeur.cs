/*
 * Builds the credit journal for the clients module. The constructor gives the base the clients
 * repository with `Id` as key, and keeps the cash-operations view model, relations repository,
 * dialog service and gate for the action methods. It then sets how each client becomes a journal
 * row and which clients are listed. Four commands carry a Resource/Action pair that matches a
 * `ClientsCredit` row of `CustomPermissionActions`. The family-movements command and row opening
 * carry none.
 */
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Models;
using DalvoNo.Modules.Clients.Relations;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace DalvoNo.Modules.Clients.ClientsCredit;

public partial class ClientsCreditViewModel
{
    public ClientsCreditViewModel(ClientsRepository repository,
                                  OperationsCaisseViewModel operationsCaisseViewModel,
                                  ClientRelationsRepository relationsRepository,
                                  IDialogService dialogService,
                                  ICriticalActionGate criticalActionGate)
        : base(repository, c => c.Id)
    {
        OperationsCaisseViewModel = operationsCaisseViewModel;
        _relationsRepository = relationsRepository;
        _dialogService = dialogService;
        _gate = criticalActionGate;

        // Journal : les clients qui doivent (ou ont avancé) quelque chose, ligne par ligne.
        CurrentProjector = c => new ClientCreditJournalEntity
        {
            Id = c.Id,
            NSS = c.NSS,
            Rang = c.Rang,
            NomPrenom = c.Nom + " " + c.Prenom,
            SoldeClient = c.Solde,
            SoldeCarte = c.SoldeCarte,
            SoldeFamille = c.SoldeFamille,
            Telephone = c.Telephone,
        };
        // A client is listed when any one of the three balances is non-zero. For example, Solde 0,
        // SoldeCarte 0 and SoldeFamille -500 is still listed, because the test is `!= 0` and not
        // `> 0`, so negative balances count too.
        RefreshPredicate = c => c.Solde != 0 || c.SoldeCarte != 0 || c.SoldeFamille != 0;

        // The Resource/Action pair here must match the catalogue spelling ("ClientsCredit",
        // "Verser"). The lookups there ignore case but not other differences.
        VerserCommand = new AppCommand<ClientCreditJournalEntity>(async c => await VerserAction(c))
        { Caption = "Verser", Resource = nameof(ClientsCredit), Action = "Verser" };
        SolderClientCommand = new AppCommand<ClientCreditJournalEntity>(async c => await SolderClientActionAsync(c))
        { Caption = "Solder le client", Resource = nameof(ClientsCredit), Action = "Solder" };
        SolderCarteCommand = new AppCommand<ClientCreditJournalEntity>(async c => await SolderCarteActionAsync(c))
        { Caption = "Solder la carte", Resource = nameof(ClientsCredit), Action = "SolderCarte" };
        SolderFamilleCommand = new AppCommand<ClientCreditJournalEntity>(async c => await SolderFamilleActionAsync(c))
        { Caption = "Solder la famille", Resource = nameof(ClientsCredit), Action = "SolderFamille" };
        // This command has no Resource or Action, so no permission pair is attached to viewing
        // family movements.
        ConsulterFamilleCommand = new AppCommand<ClientCreditJournalEntity>(async c => await ConsulterFamilleActionAsync(c))
        { Caption = "Mouvements de la famille" };
        // Opening a row uses a plain Prism `DelegateCommand`, not an `AppCommand`, so it has no
        // caption or permission pair.
        DisplayEntity = new Prism.Commands.DelegateCommand<ClientCreditJournalEntity>(async c => await ConsultEntityAction(c));

        // Refresh is the only secondary command, and no `PrimaryCommand` is set in this
        // constructor.
        SecondaryCommands = [RefreshCommand];
    }
}
