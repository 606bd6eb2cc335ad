/*
 * Registers this module's pieces with the Prism container: a factory for the journal configuration
 * of sales-exit instances, the InstancesView page for navigation, and two dialogs for settling an
 * instance and transferring a line. Further registrations are handed to a partial method at the
 * end of RegisterTypes. InstancesView is a tab whose constructor only loads its markup.
 */
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.Historique;
using DalvoNo.Modules.Stock;

namespace DalvoNo.Modules.Sorties.Instances
{
    public partial class InstancesModule : IModule
    {
        /// <summary>
        /// Nothing happens once the module is loaded; all setup is done in RegisterTypes.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The factory runs on each resolve, so every consumer gets its own configuration
            // instance holding these titles, icons and view names.
            containerRegistry.Register(typeof(EntreeJournalConfig<SortieVenteChifaSet>), () => new EntreeJournalConfig<SortieVenteChifaSet>
            {
                Title                        = "Journal des instances",
                AppCommandTitle              = "Journal des instances",
                NouvelleEntreeCommandCaption = "Instance",
                AppCommandIcon1Path          = "pack://application:,,,/Ressources/Icons/InstancesSidebar1.png",
                AppCommandIcon2Path          = "pack://application:,,,/Ressources/Icons/InstancesSidebar2.png",
                IconParentCommand            = "pack://application:,,,/Ressources/Icons/InstancesSidebar1.png",
                EntreeJournalViewName        = "InstancesJournalView",
                EntreeViewName               = "InstancesView",
            });
            // The view is registered under its class name, the name the journal uses when it
            // navigates to an instance with an Id parameter.
            containerRegistry.RegisterForNavigation<InstancesView, InstancesViewModel>();
            // Prism registers the dialog under the view's class name, SolderInstanceDialogView,
            // which is the name the journal's settle action opens.
            containerRegistry.RegisterDialog<Solde.SolderInstanceDialogView, Solde.SolderInstanceDialogViewModel>();
            containerRegistry.RegisterDialog<Transfert.TransfertLigneInstanceDialogView, Transfert.TransfertLigneInstanceDialogViewModel>();
            RegisterJournalEtNotesVocales(containerRegistry);
        }

        /// <summary>InstancesModule.Pending.cs (pending: see README).</summary>
        partial void RegisterJournalEtNotesVocales(IContainerRegistry containerRegistry);
    }

    public partial class InstancesView : TabItem
    {
        public InstancesView()
        {
            // Loads the tab's markup, which defines its content.
            InitializeComponent();
        }
    }
}
