/*
 * Provides the static sidebar command that opens the avoirs journal as a tab, under the "Avoirs"
 * secure-resource attribute. The command's action only queues the region navigation.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using System.Windows;
using System.Windows.Controls;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Avoirs
{
    [SecureResource("Avoirs")]
    public class AvoirsViewModel
    {
        public static DalvoNo.Core.Base.AppCommand AppCommand { get; set; } = new(AppCommandAction)
        {
            Caption = "Avoirs",
            Icon1Path = "pack://application:,,,/Ressources/Icons/AvoirsSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/AvoirsSidebar2.png",
            ToolTip = "Ouvre le journal des avoirs fournisseurs"
        };

        static void AppCommandAction()
        {
            // InvokeAsync queues the navigation on the UI dispatcher and returns at once, so the
            // command can run from any thread. It then navigates "TabRegion" to the view
            // registered as "AvoirJournalView".
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Naviguer DANS le conteneur d'onglets
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "AvoirJournalView");
            });
        }
    }
}
