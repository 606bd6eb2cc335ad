/*
 * Backs the client credit list: each row action prompts for payment details, settles or pays into
 * a client's or a family's account through the shared OperationsCaisseViewModel, then updates the
 * projected rows. Every settle or pay flow follows the same order. It asks for the card (TPE)
 * share, derives the cash part, confirms change if needed, and passes the security gate. Only then
 * does it record the operation, open the cash drawer and update the list. Consult actions reuse
 * the same OperationsCaisseViewModel by injecting a client filter and showing it as the displayed
 * entity. The static AppCommand lets the sidebar open this view by tab navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Infrastructure;
using DalvoNo.Models;
using DalvoNo.Modules.Clients.Relations;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;


namespace DalvoNo.Modules.Clients.ClientsCredit;

[SecureResource(nameof(ClientsCredit))]
public partial class ClientsCreditViewModel : EntityViewModel<ClientSet>, IViewModelHeader
{
    /// <summary>
    /// Static, so one sidebar command exists for the whole application whether or not a view model
    /// instance has been created.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Crédits clients",
        ToolTip = "Ouvre la liste des clients ayant un solde créditeur",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ClientsCreditSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ClientsCreditSidebar2.png",
    };

    public string IconParentCommand => AppCommand.Icon1Path;

    public string Title => "Crédits clients";

    public ICommand? PrimaryCommand => null;

    public IEnumerable<ICommand> SecondaryCommands { get; }

    private readonly IDialogService _dialogService;
    private readonly ICriticalActionGate _gate;
    private readonly ClientRelationsRepository _relationsRepository;

    public OperationsCaisseViewModel OperationsCaisseViewModel { get; }
    public AppCommand<ClientCreditJournalEntity> VerserCommand { get; }
    public AppCommand<ClientCreditJournalEntity> SolderClientCommand { get; }
    public AppCommand<ClientCreditJournalEntity> SolderCarteCommand { get; }
    public AppCommand<ClientCreditJournalEntity> SolderFamilleCommand { get; }
    public AppCommand<ClientCreditJournalEntity> ConsulterFamilleCommand { get; }

    /// <summary>
    /// Shows the cash journal filtered to one client, newest operation first.
    /// </summary>
    private async Task ConsultEntityAction(ClientCreditJournalEntity? client)
    {
        if (client is not null)
        {
            // Both predicates and the order are set before the reset and refresh below, so those
            // runs already use the client filter. The search view model also keeps the filter as
            // an AND condition on its own queries.
            OperationsCaisseViewModel.RefreshOrder = "Id DESC";
            OperationsCaisseViewModel.RefreshPredicate = o => o.ClientSetId == client.Id;
            OperationsCaisseViewModel.SearchViewModel.InjectedAndPredicate = o => o.ClientSetId == client.Id;
            OperationsCaisseViewModel.SearchViewModel.ResetCommand.Execute(null);

            OperationsCaisseViewModel.RefreshCommand.Execute();
            DisplayedEntity = OperationsCaisseViewModel;
        }
    }

    private static async Task AppCommandAction()
    {
        // Marshals navigation onto the UI thread, because the command may run on a thread that
        // cannot touch the region manager.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ClientCreditView");
        });
    }

    /// <summary>
    /// Settles the client's card balance, identified by NSS rather than by Id. Every row with that
    /// NSS is then removed from the list.
    /// </summary>
    private async Task SolderCarteActionAsync(ClientCreditJournalEntity client)
    {
        var montantTpe = await PaiementTpeDialog.PromptAsync(_dialogService, client.SoldeCarte);
        if (montantTpe is null)
        {
            return;
        }

        // Example: SoldeCarte 5000 with 2000 paid by TPE gives 3000 in cash. A TPE amount of 5000
        // gives 0, which skips the change dialog and the drawer.
        var especes = Especes(client.SoldeCarte, montantTpe.Value);
        if (!await ConfirmerMonnaieAsync(especes))
        {
            return;
        }

        // The gate is checked only after the amounts are confirmed, so cancelling a dialog never
        // triggers an authorization request.
        if (!await _gate.RequireAsync(nameof(ClientsCredit), "SolderCarte"))
        {
            return;
        }

        await OperationsCaisseViewModel.SolderCarteAsync(client.NSS, observation: "", montantTpe.Value);
        OuvrirTiroirSiEspeces(especes);
        _dialogService.ShowMessage($"✓ Le compte ({client.NSS}) a été soldé avec succès!", "Information");
        // ToList takes a snapshot, so removing rows from ProjectedEntities does not change the
        // sequence being iterated.
        foreach (var s in ProjectedEntities.OfType<ClientCreditJournalEntity>().Where(c => c.NSS == client.NSS).ToList())
        {
            ProjectedEntities.Remove(s);
        }
    }

    private async Task SolderFamilleActionAsync(ClientCreditJournalEntity? client)
    {
        if (client is null)
        {
            return;
        }

        // A member list of one entry or fewer is treated as having no family relation, so there is
        // nothing to settle as a group.
        var membreIds = await _relationsRepository.GetMembreIdsAsync(client.Id);
        if (membreIds.Count <= 1)
        {
            _dialogService.ShowMessage(
                "Ce client n'a aucune relation familiale.\n\nDéclarez-en une depuis la liste des clients (bouton 👪 « Relations familiales »).",
                "Information");
            return;
        }

        // SoldeFamille is the amount to collect, and it is settled across every member Id in a
        // single operation.
        var montantTotal = client.SoldeFamille;
        var montantTpe = await PaiementTpeDialog.PromptAsync(_dialogService, montantTotal);
        if (montantTpe is null)
        {
            return;
        }

        var especes = Especes(montantTotal, montantTpe.Value);
        if (!await ConfirmerMonnaieAsync(especes))
        {
            return;
        }

        if (!await _gate.RequireAsync(nameof(ClientsCredit), "SolderFamille"))
        {
            return;
        }

        await OperationsCaisseViewModel.SolderFamilleAsync(membreIds, observation: "", montantTpe.Value);
        OuvrirTiroirSiEspeces(especes);
        _dialogService.ShowMessage($"✓ Le crédit de la famille de {client.NomPrenom} ({membreIds.Count} membres) a été soldé avec succès!", "Information");
        // Removes the row of every family member that appears in the list, not just the selected
        // client.
        foreach (var s in ProjectedEntities.OfType<ClientCreditJournalEntity>().Where(c => membreIds.Contains(c.Id)).ToList())
        {
            ProjectedEntities.Remove(s);
        }
    }

    /// <summary>
    /// Affiche un relevé agrégé des opérations de tous les membres de la famille dans le journal de caisse.
    /// </summary>
    private async Task ConsulterFamilleActionAsync(ClientCreditJournalEntity? client)
    {
        if (client is null)
        {
            return;
        }

        // Builds the same filter as the single-client consult, but over all member Ids. The null
        // check comes before .Value so operations without a client are excluded.
        var membreIds = await _relationsRepository.GetMembreIdsAsync(client.Id);
        if (membreIds.Count <= 1)
        {
            _dialogService.ShowMessage("Ce client n'a aucune relation familiale.", "Information");
            return;
        }

        OperationsCaisseViewModel.RefreshOrder = "Id DESC";
        OperationsCaisseViewModel.RefreshPredicate = o => o.ClientSetId != null && membreIds.Contains(o.ClientSetId!.Value);
        OperationsCaisseViewModel.SearchViewModel.InjectedAndPredicate = o => o.ClientSetId != null && membreIds.Contains(o.ClientSetId!.Value);
        OperationsCaisseViewModel.SearchViewModel.ResetCommand.Execute(null);

        OperationsCaisseViewModel.RefreshCommand.Execute();
        DisplayedEntity = OperationsCaisseViewModel;
    }

    private async Task SolderClientActionAsync(ClientCreditJournalEntity? client)
    {
        if (client is null)
        {
            return;
        }

        // A zero balance only shows a message and reloads the row, so the list reflects the
        // current stored value.
        if (client.SoldeClient == decimal.Zero)
        {
            _dialogService.ShowMessage("Ce client n'a rien à solder : son crédit est déjà à zéro.", "Rien à solder");
            RefreshEntityCommand.Execute(client);
            return;
        }

        var montantTpe = await PaiementTpeDialog.PromptAsync(_dialogService, client.SoldeClient);
        if (montantTpe is null)
        {
            return;
        }

        var especes = Especes(client.SoldeClient, montantTpe.Value);
        if (!await ConfirmerMonnaieAsync(especes))
        {
            return;
        }

        if (!await _gate.RequireAsync(nameof(ClientsCredit), "Solder"))
        {
            return;
        }

        await OperationsCaisseViewModel.SolderClientAsync(client.Id, observation: "", montantTpe.Value);
        OuvrirTiroirSiEspeces(especes);
        // A negative SoldeClient means the client had paid in advance, so settling returns money.
        // For example, SoldeClient -1500 reports a refund of 1500.
        var message = client.SoldeClient < decimal.Zero
            ? $"✓ Remboursement de {(-client.SoldeClient):N2} DA à {client.NomPrenom} effectué avec succès!"
            : $"✓ Versement de {client.SoldeClient:N2} DA dans le compte de {client.NomPrenom} effectué avec succès!";
        _dialogService.ShowMessage(message, "Information");
        // Only this row is removed, since a single-client settlement affects just this account.
        ProjectedEntities.Remove(client);
    }

    /// <summary>Montant effectivement payé en espèces : le total moins la part carte (TPE).</summary>
    private static decimal Especes(decimal montant, decimal montantTpe) => montant - montantTpe;

    /// <summary>
    /// Short-circuits so the change dialog appears only for a positive cash amount when the
    /// AfficherFenetreMonnaie setting is on. A zero or negative amount, such as a refund, passes
    /// without a prompt.
    /// </summary>
    private async Task<bool> ConfirmerMonnaieAsync(decimal especes)
        => especes <= 0m
            || !Modules.Configurations.Parametres.Services.ParametresCache.Current.AfficherFenetreMonnaie
            || await MonnaieDialog.PromptAsync(_dialogService, especes);

    /// <summary>Ouvre le tiroir-caisse physique quand du liquide change de mains (sans bloquer).</summary>
    private static void OuvrirTiroirSiEspeces(decimal especes)
    {
        // Any non-zero amount opens the drawer, including the negative amount of a refund. Posts
        // where PosteContext.IsRattache is true never open it.
        if (especes != decimal.Zero && !Modules.Configurations.Postes.PosteContext.IsRattache)
        {
            // Fire-and-forget on the thread pool keeps the UI from waiting on the drawer hardware.
            _ = Task.Run(Infrastructure.TiroirCaissePhysique.Ouvrir);
        }
    }

    private async Task VerserAction(ClientCreditJournalEntity? client)
    {
        if (client is not null)
        {
            // Reloads the client's projection by Id, so the dialog sees the stored balance rather
            // than the list row's copy.
            var c = await _repository.GetProjectedByIdAsync(CurrentProjector, client.Id);
            var parametres = new DialogParameters() { { nameof(VerserSurCreditViewModel.Client), c } };
            // The callback runs when the dialog closes, inside the "MessageBoxView" window; only
            // an OK result records anything.
            _dialogService.ShowDialog(nameof(VerserSurCreditView), parametres, async (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var montant = r.Parameters.GetValue<decimal>(nameof(VerserSurCreditViewModel.Montant));
                    // MontantTPE and Remboursement are optional in the result, and default to 0
                    // and false when their keys are absent.
                    var montantTpe = r.Parameters.ContainsKey(nameof(VerserSurCreditViewModel.MontantTPE))
                        ? r.Parameters.GetValue<decimal>(nameof(VerserSurCreditViewModel.MontantTPE))
                        : 0m;
                    var remboursement = r.Parameters.ContainsKey("Remboursement")
                        && r.Parameters.GetValue<bool>("Remboursement");
                    // Remboursement : l'argent sort du comptoir → aucun encaissement.
                    var especes = remboursement ? -montant : Especes(montant, montantTpe);
                    if (!await ConfirmerMonnaieAsync(especes))
                    {
                        return;
                    }

                    if (!await _gate.RequireAsync(nameof(ClientsCredit), "Verser"))
                    {
                        return;
                    }

                    if (remboursement)
                    {
                        // A refund is recorded as a negative payment with no TPE share. It is
                        // explicitly allowed through autoriserRemboursement.
                        await OperationsCaisseViewModel.VerserAsync(-montant, client.Id, motifOperationCaisse: MotifOperationCaisse.VersementSurCreditClient, "", 0m, autoriserRemboursement: true);
                    }
                    else
                    {
                        await OperationsCaisseViewModel.VerserAsync(montant, client.Id, motifOperationCaisse: MotifOperationCaisse.VersementSurCreditClient, "", montantTpe);
                    }
                    OuvrirTiroirSiEspeces(especes);
                    // Reloads the row, because a payment changes the balance instead of clearing
                    // the account.
                    RefreshEntityCommand.Execute(client);
                }
            }, "MessageBoxView");
        }
    }
}
