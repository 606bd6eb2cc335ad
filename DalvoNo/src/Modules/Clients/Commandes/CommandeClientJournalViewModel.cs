/*
 * Drives the client-order journal tab. The static AppCommand navigates the tab region to the
 * journal view on the UI thread. Instance commands display a row, delete an order, or change its
 * status. A status change is written through the repository first and only then applied to the
 * row, so the grid shows only states that were stored.
 */
using Prism.Commands;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Modules.Principal;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Clients.Commandes;

/// <summary>
/// Journal des commandes clients. Vue + AppCommand : ouverture dans la région des onglets.
/// </summary>
[SecureResource("CommandesClientsJournal")]
public partial class CommandeClientJournalViewModel : EntityViewModel<CommandeClientSet>, IViewModelHeader
{
    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/ListClientsSidebar1.png";

    // async void justifié : AppCommand n'accepte qu'une Action.
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Commandes clients",
        ToolTip = "Ouvre le journal des commandes clients créées depuis Vente Libre",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ListClientsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ListClientsSidebar2.png",
    };

    /// <summary>
    /// Dispatcher.InvokeAsync keeps navigation on the UI thread, whatever thread runs the command.
    /// </summary>
    private static async Task AppCommandAction()
        => await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Prism navigates by name, so the view must be registered for navigation under its
            // type name.
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(CommandeClientJournalView));
        });

    private readonly CommandeRepository _commandeRepository;

    public DelegateCommand<CommandeClientJournalEntry> DisplayEntity { get; }

    private void ExecuteDisplayEntity(CommandeClientJournalEntry row)
        => DisplayedEntity = row;

    public string IconParentCommand => SidebarIcon;
    public string Title => "Commandes clients";
    public ICommand? PrimaryCommand => null;
    public IEnumerable<ICommand> SecondaryCommands { get; }

    /// <summary>
    /// A null row is ignored. If the repository call throws, the row keeps its previous status
    /// because the assignment is never reached. The assignment goes through the dispatcher because
    /// Statut raises change notifications that the view binds to.
    /// </summary>
    private async Task SetStatutAsync(CommandeClientJournalEntry? commande, StatutCommandeClient statut)
    {
        if (commande is null) return;
        await _commandeRepository.SetCommandeClientStatutAsync(commande.Id, statut);
        Application.Current.Dispatcher.Invoke(() => commande.Statut = statut);
    }

    /// <summary>
    /// Moves the order to the Commande status.
    /// </summary>
    private async void ExecuteSetStatutEnCours(CommandeClientJournalEntry c)
        => await SetStatutAsync(c, StatutCommandeClient.Commande);

    private async void ExecuteSetStatutLivre(CommandeClientJournalEntry c)
        => await SetStatutAsync(c, StatutCommandeClient.Livre);

    private async void ExecuteSetStatutAnnule(CommandeClientJournalEntry c)
        => await SetStatutAsync(c, StatutCommandeClient.Annule);

    /// <summary>
    /// Removal goes through the base class's DeleteActionAsync.
    /// </summary>
    private async void ExecuteDeleteEntityAsync(CommandeClientJournalEntry c)
        => await DeleteActionAsync(c);
}
