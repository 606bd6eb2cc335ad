/*
 * Exposes a static sidebar command that opens the sales invoice journal as a tab. The command's
 * action switches to the UI dispatcher and asks the shared region manager to navigate to the
 * journal view.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DalvoNo.Modules.Sorties.FacturesVente
{
    /// <summary>
    /// Point d'entrée de navigation — affiche le journal des factures de vente.
    /// </summary>
    [SecureResource("FacturesVente")]
    public class FacturesVenteViewModel
    {
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Factures de vente",
            ToolTip = "Ouvre le journal des factures de vente émises",
            Icon1Path = "pack://application:,,,/Ressources/Icons/FacturesVenteSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/FacturesVenteSidebar2.png"
        };
        private static async Task AppCommandAction()
        {
            // The navigation request runs inside the dispatcher, so it executes on the UI thread
            // whichever thread invoked the command action.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "FactureVenteJournalView");
            });
        }

    }
}
