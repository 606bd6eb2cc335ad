/*
 * Registers the clients module with the Prism container. Three screens are registered for sidebar
 * navigation and five dialogs are opened by name. Four repositories are registered as plain types,
 * and two services as shared singletons.
 */
using Prism.Ioc;
using DalvoNo.Modules.Clients.AjusterSolde;
using DalvoNo.Modules.Clients.ClientsCredit;
using DalvoNo.Modules.Clients.CniScan;
using DalvoNo.Modules.Clients.Commandes;
using DalvoNo.Modules.Clients.Credit;
using DalvoNo.Modules.Clients.Fusion;
using DalvoNo.Modules.Clients.Notes;
using DalvoNo.Modules.Clients.Relations;
using DalvoNo.Modules.Clients.Services;

namespace DalvoNo.Modules.Clients
{
    public partial class CLientsModule
    {
        /// <summary>
        /// Écrans de la barre latérale (navigation), dialogues ouverts par nom, et services
        /// résolus par les contrôles (téléphone, notes) et les fiches.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Each registration pairs a view with its view model, and by default Prism uses the
            // view's type name as the navigation key.
            containerRegistry.RegisterForNavigation<ClientsView, ClientsViewModel>();
            containerRegistry.RegisterForNavigation<ClientCreditView, ClientsCreditViewModel>();
            containerRegistry.RegisterForNavigation<CommandeClientJournalView, CommandeClientJournalViewModel>();

            // The dialog service opens each of these by its view's name and binds the paired view
            // model.
            containerRegistry.RegisterDialog<AjusterSoldeView, AjusterSoldeViewModel>();
            containerRegistry.RegisterDialog<VerserSurCreditView, VerserSurCreditViewModel>();
            containerRegistry.RegisterDialog<RelationsFamilialesView, RelationsFamilialesViewModel>();
            containerRegistry.RegisterDialog<CniScanDialogView, CniScanDialogViewModel>();
            containerRegistry.RegisterDialog<FusionnerClientsView, FusionnerClientsViewModel>();

            // Register without a lifetime creates a new instance on every resolution, so
            // repositories keep no shared state.
            containerRegistry.Register<ClientsRepository>();
            containerRegistry.Register<ClientRelationsRepository>();
            containerRegistry.Register<SeuilCreditRepository>();
            containerRegistry.Register<ClientNotesRepository>();
            // Une seule fenêtre de notes pour l'application.
            containerRegistry.RegisterSingleton<ClientNotesService>();
            // Every consumer resolving IClientPhoneService receives the same ClientPhoneService
            // instance.
            containerRegistry.RegisterSingleton<IClientPhoneService, ClientPhoneService>();
        }
    }
}
